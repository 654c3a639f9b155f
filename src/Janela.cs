/*
 * Draws a fixed 720x420 installer window entirely in OnPaint from public fields, and handles
 * clicks by hit-testing the same rectangles it draws. Callers set the fields and then call
 * Invalidate, and NaTela lets worker threads act on the window. It also holds what the uninstaller
 * shares: the install folder, the two shortcut paths and the per-user Uninstall registry key.
 * MatarApp ends app processes before files are removed, and Atalho writes a .lnk file byte by
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RalneNia {
// A janela do instalador, desenhada à mão, e o que instalador e desinstalador têm em comum.
internal class Janela : Form {

    /// <summary>
    /// This is a per-user folder, and the uninstaller kills the processes under it and then deletes
    /// it recursively.
    /// </summary>
    public static string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdaDex");
    // montado à mão: o Mono não tem a pasta especial Programs
    public static string LnkMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "EvdaDex.lnk");
    public static string LnkMesa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvdaDex.lnk");
    public static string ChaveDesinst = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvdaDex";

    /// <summary>
    /// A button is only data: OnPaint draws it at Area, and OnMouseClick runs Acao when a click
    /// lands inside Area.
    /// </summary>
    public class Botao {
        public string Texto; public bool Principal; public Rectangle Area; public Action Acao;
    }

    /// <summary>
    /// These are plain fields, so assigning them does not repaint; only the checkbox toggle
    /// invalidates by itself.
    /// </summary>
    public string Titulo = "", Linha = "", Rodape = "", TextoMarcado = "";
    /// <summary>
    /// A negative value hides the progress bar; otherwise it is a fraction that is clamped to 1
    /// when drawn.
    /// </summary>
    public float Progresso = -1;
    /// <summary>
    /// Null hides the checkbox and turns off its click area; true or false is the current tick.
    /// </summary>
    public bool? Marcado;
    public bool PodeFechar = true;
    public List<Botao> Botoes = new List<Botao>();
    /// <summary>
    /// This is the click area of the checkbox row: the 20x20 square sits 8 px below its top, and
    /// the label starts 30 px in.
    /// </summary>
    static readonly Rectangle Caixa = new Rectangle(225, 232, 280, 36);
    static readonly Color Azul = Color.FromArgb(37, 99, 235), Cinza = Color.FromArgb(110, 110, 120), Escuro = Color.FromArgb(20, 20, 30);

    public Janela() {
        Text = "EvdaDex";
        ClientSize = new Size(720, 420);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White; DoubleBuffered = true;
    }

    public void NovoBotao(string texto, bool principal, int x, int y, int w, int h, Action acao) {
        Botoes.Add(new Botao { Texto = texto, Principal = principal, Area = new Rectangle(x, y, w, h), Acao = acao });
    }

    // roda a ação na thread da janela
    public void NaTela(Action acao) {
        // Off the UI thread, BeginInvoke queues the action and returns at once, so the action may
        // run after NaTela has returned.
        if (InvokeRequired) BeginInvoke(acao); else acao();
    }

    static void Escrever(Graphics g, string s, float tam, bool negrito, Color cor, Rectangle r, StringAlignment h) {
        using (var f = new Font("Segoe UI", tam, negrito ? FontStyle.Bold : FontStyle.Regular))
        using (var b = new SolidBrush(cor))
            g.DrawString(s, f, b, r, new StringFormat { Alignment = h, LineAlignment = StringAlignment.Center });
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Escrever(g, Titulo, 22, true, Escuro, new Rectangle(0, 60, 720, 50), StringAlignment.Center);
        Escrever(g, Linha, 11, false, Cinza, new Rectangle(0, 115, 720, 30), StringAlignment.Center);
        if (Marcado != null) {
            var q = new Rectangle(Caixa.X, Caixa.Y + 8, 20, 20);
            if (Marcado == true) {
                using (var b = new SolidBrush(Azul)) g.FillRectangle(b, q);
                using (var p = new Pen(Color.White, 2.5f)) g.DrawLines(p, new[] { new Point(q.X + 4, q.Y + 10), new Point(q.X + 8, q.Y + 15), new Point(q.X + 16, q.Y + 5) });
            } else using (var p = new Pen(Cinza, 1.5f)) g.DrawRectangle(p, q);
            Escrever(g, TextoMarcado, 11, false, Escuro, new Rectangle(Caixa.X + 30, Caixa.Y, Caixa.Width - 30, Caixa.Height), StringAlignment.Near);
        }
        if (Progresso >= 0) {
            g.FillRectangle(Brushes.Gainsboro, 160, 250, 400, 10);
            // The fill width scales with Progresso: 0.25 fills 100 of the 400 px, and 1.5 is
            // clamped to the full 400.
            using (var b = new SolidBrush(Azul)) g.FillRectangle(b, 160, 250, 400 * Math.Min(Progresso, 1), 10);
        }
        foreach (var bt in Botoes) {
            if (bt.Principal) using (var b = new SolidBrush(Azul)) g.FillRectangle(b, bt.Area);
            else using (var p = new Pen(Cinza)) g.DrawRectangle(p, bt.Area);
            Escrever(g, bt.Texto, 12, bt.Principal, bt.Principal ? Color.White : Escuro, bt.Area, StringAlignment.Center);
        }
        Escrever(g, Rodape, 9, false, Cinza, new Rectangle(0, 380, 720, 30), StringAlignment.Center);
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        // The checkbox toggle is tested before the buttons, and at most one button action runs per
        // click.
        if (Marcado != null && Caixa.Contains(e.Location)) { Marcado = !Marcado; Invalidate(); }
        // cópia: a ação pode trocar os botões
        foreach (var bt in Botoes.ToArray()) if (bt.Area.Contains(e.Location)) { bt.Acao(); break; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // While PodeFechar is false, every close is cancelled, including the title bar X.
        if (!PodeFechar) e.Cancel = true;
        base.OnFormClosing(e);
    }

    // Encerra os processos cujo executável está na pasta (menos este) e espera cada um sair.
    public static void MatarApp(string pasta) {
        int eu = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcesses()) {
            try {
                // The trailing separator keeps a sibling folder such as "EvdaDex2" from matching.
                // MainModule can throw for processes this one may not inspect, and the catch skips
                // those.
                if (p.Id != eu && p.MainModule.FileName.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(); }
            } catch {}  // processo que não dá para ler
        }
    }

    // Grava um atalho do Windows (formato Shell Link, [MS-SHLLINK]) sem COM.
    public static void Atalho(string lnk, string alvo, string pasta) {
        // This creates the Start Menu Programs or Desktop folder if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(lnk));
        // LocalBasePath is encoded with Encoding.Default and null-terminated, unlike the UTF-16
        // strings written at the end.
        byte[] local = Encoding.Default.GetBytes(alvo + "\0");
        using (var w = new BinaryWriter(File.Create(lnk))) {
            // ShellLinkHeader: flags HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode
            w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x40 | 0x80); w.Write(0x20); w.Write(new byte[24]);
            w.Write(0); w.Write(0); w.Write(1); w.Write(new byte[12]);  // tamanho, ícone 0, SW_SHOWNORMAL
            // LinkInfo: VolumeID (disco fixo, sem rótulo), LocalBasePath e CommonPathSuffix vazio
            w.Write(0x1C + 17 + local.Length + 1); w.Write(0x1C); w.Write(1);
            w.Write(0x1C); w.Write(0x1C + 17); w.Write(0); w.Write(0x1C + 17 + local.Length);
            // Four ints and one byte make up the 17 bytes that the offsets above assume for
            // VolumeID.
            w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(local); w.Write((byte)0);
            // StringData: pasta de trabalho e ícone, depois o TerminalBlock
            foreach (string s in new[] { pasta, alvo }) { w.Write((short)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
            w.Write(0);
        }
    }
}

}
