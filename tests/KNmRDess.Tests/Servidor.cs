using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace KNmRDessBD.Tests
{
    /// <summary>
    /// Starts the stand-in application server with mono on a free local port.
    /// </summary>
    public class Servidor : IDisposable
    {
        public string Puerto { get; }
        Process proceso;

        public Servidor()
        {
            var oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            Puerto = ((IPEndPoint)oyente.LocalEndpoint).Port.ToString();
            oyente.Stop();
            Iniciar();
        }

        public void Iniciar()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output directory until it finds the folder that holds
            // "stubs".
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            string exe = Directory.GetFiles(Path.Combine(dir, "stubs", "AppServer", "bin"), "AppServer.exe", SearchOption.AllDirectories)[0];
            var listo = new ManualResetEventSlim();
            proceso = new Process { StartInfo = new ProcessStartInfo("mono", exe + " " + Puerto) { RedirectStandardOutput = true } };
            // The stub prints its address, which contains the port, only after host.Open, so that
            // line marks the server as ready.
            proceso.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(Puerto)) listo.Set(); };
            proceso.Start();
            proceso.BeginOutputReadLine();
            Assert.True(listo.Wait(TimeSpan.FromSeconds(30)), "AppServer did not start");
        }

        public void Detener()
        {
            // Detener can run twice, for example from a test and then from Dispose, so an exited
            // process is not killed again.
            if (!proceso.HasExited)
                proceso.Kill();
            proceso.WaitForExit();
        }

        public KNmRDess Conectar()
        {
            var kNmRDess = new KNmRDess();
            kNmRDess.Set_Appserver("localhost", Puerto);
            Assert.Equal(0, kNmRDess.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
            return kNmRDess;
        }

        public void Dispose()
        {
            Detener();
        }
    }
}
