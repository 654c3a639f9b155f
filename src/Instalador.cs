/*
 * Installs or updates a bundled application for the current user, either through a small window or
 * silently when started with /S. Main first loads the embedded version text, then either calls
 * Instalar directly or runs the Instalador window, whose screens go from start to progress to
 * either done or error. In the window, Instalar runs on a background thread and sends progress
 * back through NaTela. Instalar clears and recreates Pasta, extracts the embedded zip, writes the
 * uninstaller, creates shortcuts and registers an entry under the current user's Uninstall key.
 * Pasta, LnkMenu, LnkMesa and ChaveDesinst are static members of Janela.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RalneNia {
internal class Instalador : Janela {

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>
    /// Stays "0" unless Main finds the embedded versao.txt; it appears in the footer and in
    /// DisplayVersion.
    /// </summary>
    public static string Versao = "0";

    public Instalador() { TelaInicio(); }

    void TelaInicio() {
        Botoes.Clear();
        // An existing executable in Pasta only changes the wording to update; both cases continue
        // to Comecar.
        bool ja = File.Exists(Path.Combine(Pasta, "EvdaDex.exe"));
        Titulo = ja ? "Atualizar o EvdaDex" : "Instalar o EvdaDex";
        Linha = "Filmes, séries e canais ao vivo no seu computador.";
        Rodape = "Versão " + Versao + "  ·  Cytenor";
        Progresso = -1;
        Marcado = true; TextoMarcado = "Criar atalho na área de trabalho";
        NovoBotao(ja ? "Atualizar" : "Instalar", true, 230, 318, 260, 52, Comecar);
        Invalidate();
    }

    void Comecar() {
        // Read before Marcado is set to null on the next line, so the thread gets the user's
        // checkbox choice.
        bool mesa = Marcado == true;
        Botoes.Clear(); Marcado = null;
        PodeFechar = false;
        Titulo = "Instalando…"; Linha = "Só um instante."; Progresso = 0;
        Invalidate();
        // Any exception is reduced to its message and shown on TelaErro; success or failure is
        // chosen only after Instalar returns.
        var t = new Thread(delegate() {
            string erro = null;
            try { Instalar(mesa, delegate(float p) {
                NaTela(delegate() { Progresso = p; Invalidate(); });
            }); }
            catch (Exception e) { erro = e.Message; }
            NaTela(delegate() { if (erro == null) TelaPronto(); else TelaErro(erro); });
        });
        t.IsBackground = true; t.Start();
    }

    void TelaPronto() {
        PodeFechar = true;
        Progresso = -1;
        Titulo = "Tudo pronto!";
        Linha = "O EvdaDex já está no menu Iniciar.";
        NovoBotao("Abrir EvdaDex", true, 150, 318, 250, 52, delegate() {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Janela.Pasta, "EvdaDex.exe")) { WorkingDirectory = Janela.Pasta }); } catch {}
            Close();
        });
        NovoBotao("Fechar", false, 415, 318, 155, 52, Close);
        Invalidate();
    }

    void TelaErro(string msg) {
        PodeFechar = true;
        Progresso = -1;
        Titulo = "Não deu para instalar";
        Linha = "Feche o EvdaDex se ele estiver aberto e tente de novo.";
        // Long exception messages are cut to 90 characters to fit the footer.
        Rodape = msg.Length > 90 ? msg.Substring(0, 90) : msg;
        // Retrying goes back to TelaInicio, which clears the buttons and re-checks whether this is
        // an update.
        NovoBotao("Tentar de novo", true, 230, 318, 260, 52, TelaInicio);
        Invalidate();
    }

    public static void Instalar(bool atalhoMesa, Action<float> progresso) {
        Assembly asm = Assembly.GetExecutingAssembly();
        MatarApp(Pasta);
        Thread.Sleep(400);
        if (Directory.Exists(Pasta)) {
            // recria do zero (update)
            for (int t = 0; ; t++) {
                try { Directory.Delete(Pasta, true); break; }
                catch { if (t >= 5) throw; MatarApp(Pasta); Thread.Sleep(800); }
            }
        }
        Directory.CreateDirectory(Pasta);

        // 1) extrai o app embutido
        using (Stream s = asm.GetManifestResourceStream("payload.zip"))
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read)) {
            long total = 0, done = 0;
            // Uncompressed sizes are summed first so progress can be reported per byte across all
            // entries.
            foreach (var e in zip.Entries) total += e.Length;
            byte[] buf = new byte[1 << 20];
            foreach (var e in zip.Entries) {
                string caminho = Path.GetFullPath(Path.Combine(Pasta, e.FullName));
                // Entries whose resolved path falls outside Pasta are skipped.
                if (!caminho.StartsWith(Pasta, StringComparison.OrdinalIgnoreCase)) continue;
                // Names ending in "/" are directory entries and have no data to copy.
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(caminho); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                using (Stream src = e.Open(), dst = File.Create(caminho)) {
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        dst.Write(buf, 0, n); done += n;
                        // Extraction fills 0 to 0.97 of the bar, e.g. 50 of 100 MB written reports
                        // 0.485; the last step reports 1 after registration.
                        if (progresso != null) progresso(total > 0 ? done / (float)total * 0.97f : 0);
                    }
                }
            }
        }

        // 2) desinstalador na pasta
        string desinst = Path.Combine(Pasta, "Desinstalar EvdaDex.exe");
        using (Stream s = asm.GetManifestResourceStream("desinstalar.exe"))
        using (Stream dst = File.Create(desinst)) s.CopyTo(dst);

        string ico = Path.Combine(Pasta, "EvdaDex.exe");
        // 3) atalhos
        Atalho(Janela.LnkMenu, ico, Pasta);
        if (atalhoMesa) Atalho(Janela.LnkMesa, ico, Pasta);

        // 4) cadastro no "Programas e Recursos"
        using (var uk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true)) {
            // Other Uninstall keys whose DisplayName starts with "EvdaDex" are removed so only one
            // entry remains listed. Failures are ignored so one stuck key cannot stop the install.
            if (uk != null) foreach (var nome in uk.GetSubKeyNames()) {
                // The app's own key is skipped because it is rewritten below through ChaveDesinst.
                if (nome == "EvdaDex") continue;
                using (var ant = uk.OpenSubKey(nome)) {
                    var dn = ant == null ? null : ant.GetValue("DisplayName") as string;
                    if (dn != null && dn.StartsWith("EvdaDex")) { try { uk.DeleteSubKeyTree(nome); } catch {} }
                }
            }
        }
        long kb = 0;
        // Each file is rounded down to whole KB before summing, so a 1500-byte file adds 1.
        foreach (var f in new DirectoryInfo(Pasta).GetFiles("*", SearchOption.AllDirectories)) kb += f.Length / 1024;
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Janela.ChaveDesinst)) {
            k.SetValue("DisplayName", "EvdaDex");
            k.SetValue("DisplayVersion", Versao);
            k.SetValue("Publisher", "Cytenor");
            k.SetValue("DisplayIcon", ico + ",0");
            k.SetValue("InstallLocation", Pasta);
            k.SetValue("UninstallString", "\"" + desinst + "\"");
            k.SetValue("QuietUninstallString", "\"" + desinst + "\" /S");
            k.SetValue("URLInfoAbout", "https://produto.example");
            k.SetValue("EstimatedSize", (int)kb, Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        // 0x08000000 is SHCNE_ASSOCCHANGED, asking the shell to refresh so the new icons and entry
        // show up.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        if (progresso != null) progresso(1);
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // versão embutida no instalador
        Stream sv = Assembly.GetExecutingAssembly().GetManifestResourceStream("versao.txt");
        // Without the resource, Versao keeps its default "0".
        if (sv != null) using (var r = new StreamReader(sv)) Versao = r.ReadToEnd().Trim();

        // Instalação silenciosa
        bool silencioso = false;
        // /S may appear anywhere in the arguments and is matched without regard to case.
        foreach (string a in args) if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silencioso = true;
        if (silencioso) {
            bool abrir = false;
            foreach (string a in args) if (a.Equals("/abrir", StringComparison.OrdinalIgnoreCase)) abrir = true;
            try {
                // Silent installs always create the desktop shortcut; /abrir also launches the
                // app. The exit code is 0 on success and 1 if anything throws.
                Instalar(true, null);
                if (abrir) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Janela.Pasta, "EvdaDex.exe")) { WorkingDirectory = Janela.Pasta });
                return 0;
            } catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Instalador());
        return 0;
    }
}

}
