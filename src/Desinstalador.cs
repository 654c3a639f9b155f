using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RalneNia {
// "Desinstalar EvdaDex.exe": remove a pasta do app, os atalhos e o cadastro no "Programas e Recursos".
internal static class Desinstalador {

    [STAThread]
    static int Main(string[] args) {
        // "/S" em qualquer caixa e posição: sem perguntas
        bool silencioso = false;
        foreach (string a in args) if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silencioso = true;
        if (!silencioso && MessageBox.Show("Remover o EvdaDex deste computador?", "Desinstalar EvdaDex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        try {
            Janela.MatarApp(Janela.Pasta);
            // roda de dentro da pasta: o Windows deixa mover o exe, não apagar
            string eu = Assembly.GetExecutingAssembly().Location;
            if (eu.StartsWith(Janela.Pasta, StringComparison.OrdinalIgnoreCase))
                File.Move(eu, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"));
            foreach (string lnk in new[] { Janela.LnkMenu, Janela.LnkMesa }) if (File.Exists(lnk)) File.Delete(lnk);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Janela.ChaveDesinst, false);
            if (Directory.Exists(Janela.Pasta)) {
                for (int t = 0; ; t++) {
                    try { Directory.Delete(Janela.Pasta, true); break; }
                    catch { if (t >= 5) throw; Janela.MatarApp(Janela.Pasta); Thread.Sleep(800); }
                }
            }
            return 0;
        } catch (Exception e) {
            if (!silencioso) MessageBox.Show(e.Message, "Desinstalar EvdaDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

}
