using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace nplay24
{
    public partial class App : Application
    {
        /// <summary>
        /// A file given while another instance listens on the pipe is handed to that instance, and
        /// this one ends without a window; with no listener, this instance starts and MainWindow
        /// opens the file.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0 && handToRunningPlayer(e.Args[0]))
            {
                Shutdown();
                return;
            }
            new MainWindow().Show();
        }

        private static bool handToRunningPlayer(string path)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", "Nplay24Pipe", PipeDirection.Out);
                client.Connect(300);
                using var writer = new StreamWriter(client);
                writer.Write(Path.GetFullPath(path));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
