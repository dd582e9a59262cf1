/*
 * Builds one environment that every test in the "nfec" collection shares, and tears it down at the
 * end. The constructor first lays out a temporary PathPrincipal folder tree. It then creates a
 * certificate with openssl and imports it into CurrentUser\My through certmgr, and writes the
 * HKCU\nfe settings through Configurar. Last, it starts the local SEFAZ server and an aiosmtpd
 * mailbox, waiting until each port accepts connections. Tests that change a registry value call
 * Configurar again to restore the baseline, and the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using BACKUP_ARQUIVOS_DALSAFEN;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    /// <summary>
    /// Binds the "nfec" name to a single Ambiente, so xUnit creates it once before the first test
    /// of any class marked [Collection("nfec")] and disposes it after the last.
    /// </summary>
    [CollectionDefinition("nfec")]
    public class ColecaoNfec : ICollectionFixture<Ambiente> { }

    /// <summary>
    /// What every test shares: a PathPrincipal tree, the HKCU\nfe settings, a certificate in
    /// CurrentUser\My, the SEFAZ stand-in and an SMTP server.
    /// </summary>
    public class Ambiente : IDisposable
    {
        /// <summary>
        /// Given to openssl as hex through -set_serial, then searched with FindBySerialNumber here
        /// and in the tests; the registry's NoSerieCertificado holds the same string.
        /// </summary>
        public const string Serie = "1A2B3C4D5E";
        public const string CNPJ = "11222333000181";
        public const int PortaSefaz = 18555;
        public const int PortaSmtp = 18025;
        public static readonly string Raiz = AcharRaiz();
        /// <summary>
        /// Eight hex characters of a new GUID make the folder unique to this fixture instance.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "nfec-testes-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Maildir { get { return Path.Combine(Pasta, "maildir"); } }
        private readonly List<Process> processos = new List<Process>();
        /// <summary>
        /// Starts at 100 and only grows through Interlocked.Increment in GeraNFe, so every
        /// generated note gets its own number.
        /// </summary>
        private static int numero = 100;

        public Ambiente()
        {
            // The signed, generated, PDF and other output folders must exist before nfecsharp
            // writes into them and the tests read back from them.
            foreach (string sub in new[] { "assinado/cancelamento", "assinado/inutilizacao", "assinado/ConfRecebto", "gerados", "PDF", "procNFe", "CCe", "DownloadNFe" })
                Directory.CreateDirectory(Path.Combine(Pasta, "nfe/arquivos", sub));
            foreach (string sub in new[] { "lotes/transmitidos", "retornos", "schemas" })
                Directory.CreateDirectory(Path.Combine(Pasta, "nfe", sub));
            // DataPacket, DataPacketFormSeg and DanfeLogo point at these files; the logo holds
            // just two bytes.
            File.WriteAllText(Path.Combine(Pasta, "danfe.xtr"), "<campo nome=\"xTexto\"/>\n");
            File.WriteAllBytes(Path.Combine(Pasta, "logo.bmp"), new byte[] { 66, 77 });

            // Removes any certificate with this serial left from an earlier run, so the lookup by
            // serial finds only the one made next.
            RemoverCertificado();
            // Self-signed certificate from tests/chave.pem, valid ten days; WorkingDirectory is
            // Pasta, so cert.pem and cert.pfx are written there.
            Executar("openssl", "req -x509 -key " + Path.Combine(Raiz, "tests/chave.pem") + " -out cert.pem -days 10 -set_serial 0x" + Serie + " -subj /CN=NFEC-TESTES");
            // The export password 1234 must match the -p 1234 that certmgr gets on the next line.
            Executar("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:1234 -inkey " + Path.Combine(Raiz, "tests/chave.pem") + " -in cert.pem -out cert.pfx");
            Executar("certmgr", "-add -c -p 1234 My cert.pfx");

            // Settings are in place before the servers start; Iniciar returns only once each port
            // answers, so the constructor ends with everything reachable.
            Configurar();
            // The server gets its port and a sefaz folder inside Pasta as arguments.
            Iniciar("mono", Path.Combine(Raiz, "stubs/sefaz/bin/Debug/net48/sefaz.exe") + " " + PortaSefaz + " " + Path.Combine(Pasta, "sefaz"), PortaSefaz);
            // The Mailbox handler stores each received message as a file under Maildir/new, which
            // the e-mail test counts.
            Iniciar("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + PortaSmtp + " -c aiosmtpd.handlers.Mailbox " + Maildir, PortaSmtp);
        }

        /// <summary>
        /// Writes every setting the code reads, both spellings where it reads two.
        /// </summary>
        public void Configurar()
        {
            // Dropping the whole key first (false: no error when it is missing) also clears values
            // a test added, so a second call returns exactly to this baseline.
            Registry.CurrentUser.DeleteSubKeyTree("nfe", false);
            string url = "http://127.0.0.1:" + PortaSefaz + "/";
            var valores = new Dictionary<string, string>
            {
                { "Ambiente", "2" }, { "ambiente", "2" }, { "AtivaTrace", "0" }, { "AvisoExpiraCertificado", "0" },
                { "CNPJ", CNPJ }, { "IE", "123456789" }, { "UnidadeFederada", "SP" }, { "UnidadeFederadaCodigo", "91" },
                { "VerProc", "3.10" }, { "verProc", "3.10" }, { "indSinc", "0" }, { "modelo", "55" }, { "serie", "1" },
                { "NoSerieCertificado", Serie }, { "PathPrincipal", Pasta }, { "TipoDanfe", "1" }, { "DanfeCanhoto", "1" },
                { "DanfeLogo", Path.Combine(Pasta, "logo.bmp") }, { "DanfeTpDesc", "0" }, { "DataPacket", Path.Combine(Pasta, "danfe.xtr") },
                { "DataPacketFormSeg", Path.Combine(Pasta, "danfe.xtr") }, { "TotalizarCfop", "0" }, { "Val-ASS", "1" },
            };
            foreach (string servico in new[] { "NfeStatusServico", "NfeRecepcao", "NfeRetRecepcao", "NFeAutorizacao", "NFeRetAutorizacao", "NfeConsultaProtocolo", "NfeInutilizacao", "NfeCancelamento", "NFeRecepcaoEvento", "NFeManifestacao", "NFeDistribuicaoDFe", "NfeConsultaDest", "NfeDownloadNF", "NfeRecepcaoDPEC", "NfeConsultaDPEC", "NfeConsultaCadastro" })
                valores.Add(servico, url + servico);
            foreach (var valor in valores)
                RegistroWindows.GravarValorDaChave("nfe", valor.Key, valor.Value);
            // SMTP settings go under nfe\Email, pointing at the local aiosmtpd port without SSL
            // and with an empty password.
            foreach (var valor in new Dictionary<string, string> { { "ServidorSMTP", "127.0.0.1" }, { "Porta", PortaSmtp.ToString() }, { "SSL", "0" }, { "eMail", "nfe@exemplo.com.br" }, { "Senha", "" }, { "NomeExibicao", "NF-e" } })
                RegistroWindows.GravarValorDaChave("nfe\\Email", valor.Key, valor.Value);
            // The proxy values are written, all empty.
            foreach (string campo in new[] { "Host", "Porta", "Usuario", "Senha" })
                RegistroWindows.GravarValorDaChave("nfe\\proxy", campo, "");
        }

        /// <summary>
        /// Stops the servers, then removes the certificate and the temp tree; the nfe registry key
        /// stays as last written.
        /// </summary>
        public void Dispose()
        {
            foreach (Process p in processos)
            {
                p.Kill();
                // Waiting for each exit lets the processes release their files inside Pasta before
                // the recursive delete.
                p.WaitForExit();
            }
            RemoverCertificado();
            Directory.Delete(Pasta, true);
        }

        /// <summary>
        /// Runs the action while a timer on the same thread closes every dialog it opens; returns
        /// "title: text" of each one.
        /// </summary>
        public static List<string> Dialogos(Action acao)
        {
            List<string> textos = new List<string>();
            // Add returns false for a form already seen, so a form still open on a later tick is
            // recorded only once.
            HashSet<Form> fechados = new HashSet<Form>();
            // A Windows Forms timer ticks on the thread that pumps messages, so it still fires
            // while a modal dialog opened by acao runs its own loop, and can close that dialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => fechados.Add(f)).ToList())
                {
                    // A form with a private msgbox_text field is read from that field; any other
                    // form contributes the text of its TextBox controls joined by newlines.
                    FieldInfo campo = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Entries look like "NF-e: Anexo não encontrado!..." as the tests compare
                    // them.
                    textos.Add(f.Text + ": " + (campo != null ? (string)campo.GetValue(f) : string.Join("\n", f.Controls.OfType<TextBox>().Select(t => t.Text))));
                    f.Close();
                }
            };
            timer.Start();
            try
            {
                acao();
            }
            finally
            {
                // Stopped in finally, so a throwing action leaves no timer closing forms during
                // later tests.
                timer.Stop();
                timer.Dispose();
            }
            return textos;
        }

        /// <summary>
        /// Calls GeraNFe as the host does, with a new number each time; returns "NFe" + key.
        /// ajustar may change ide, dest, transp and infAdic before the call.
        /// </summary>
        public string GeraNFe(bool assinar, Action<string[], string[], string[], string[]> ajustar = null)
        {
            // The first call gives n = 101, so nNF is "101" and ide[1] is "12345101".
            int n = Interlocked.Increment(ref numero);
            // Each array has the length GeraNFe expects; positions not set below stay "".
            string[] ide = Campos(40, "");
            ide[1] = (12345000 + n).ToString(); ide[2] = "Venda de mercadoria"; ide[3] = "0"; ide[4] = "55"; ide[5] = "1"; ide[6] = n.ToString();
            ide[7] = "2024-03-15T10:00:00-03:00"; ide[9] = "1"; ide[10] = "3550308"; ide[11] = "1"; ide[12] = "1"; ide[14] = "1"; ide[25] = "1"; ide[26] = "1"; ide[27] = "nfec";
            string[] emit = Campos(15, "");
            emit[0] = "Emitente Teste"; emit[2] = "Rua A"; emit[5] = "Centro"; emit[6] = "3550308"; emit[7] = "Sao Paulo"; emit[8] = "01001-000"; emit[10] = "123456789"; emit[14] = "3";
            string[] dest = Campos(41, "");
            dest[0] = "44.555.666/0001-70"; dest[1] = "Destinatario"; dest[6] = "3550308"; dest[7] = "Sao Paulo"; dest[8] = "SP"; dest[10] = "1058"; dest[11] = "BRASIL"; dest[37] = "9";
            // A single item whose 160 columns are all "0" except those set next; 2 × 10.5 = 21,
            // the same value placed in total[13].
            string[,] detProd = new string[1, 160];
            for (int i = 0; i < 160; i++)
                detProd[0, i] = "0";
            detProd[0, 2] = "Produto"; detProd[0, 5] = "5102"; detProd[0, 6] = "UN"; detProd[0, 11] = "UN"; detProd[0, 7] = "2"; detProd[0, 8] = "10.5"; detProd[0, 9] = "21";
            string[] total = Campos(38, "0");
            // Columns 19 through 25 of total are blank instead of "0".
            for (int i = 19; i <= 25; i++)
                total[i] = "";
            total[13] = "21";
            string[] transp = Campos(28, ""), infAdic = Campos(7, "");
            // ajustar runs after the defaults, so it can overwrite any of them.
            if (ajustar != null)
                ajustar(ide, dest, transp, infAdic);
            string resultado = null;
            // Any dialog fails the test, so an error shown only in a message box is still caught;
            // emit and detProd are always these fixed values.
            Assert.Empty(Dialogos(() => resultado = new nfec.nfecsharp().GeraNFe(ide, emit, dest, detProd, total, transp, Campos(7, ""), infAdic, new[] { "" }, assinar)));
            return resultado;
        }

        public static string[] Campos(int tamanho, string valor)
        {
            return Enumerable.Repeat(valor, tamanho).ToArray();
        }

        private void Executar(string programa, string argumentos)
        {
            // Output is redirected so nothing reaches the test console.
            Process p = Process.Start(new ProcessStartInfo(programa, argumentos) { WorkingDirectory = Pasta, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading stdout to the end before WaitForExit keeps a full pipe from stalling the
            // child.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // On a non-zero exit the message carries the command and its stderr.
            Assert.True(p.ExitCode == 0, programa + " " + argumentos + ": " + p.StandardError.ReadToEnd());
        }

        private void Iniciar(string programa, string argumentos, int porta)
        {
            // Kept in processos so Dispose can kill it.
            processos.Add(Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false }));
            // Up to 100 tries, 200 ms apart, about 20 seconds in all, until a TCP connect
            // succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", porta).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            // Thrown from the constructor, so the fixture fails and every test in the collection
            // fails with it.
            throw new Exception(programa + " não abriu a porta " + porta);
        }

        private static void RemoverCertificado()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // validOnly is false, so an untrusted or expired certificate with this serial is
            // removed too.
            foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySerialNumber, Serie, false))
                store.Remove(cert);
            store.Close();
        }

        private static string AcharRaiz()
        {
            // Walks up from the test binaries until a folder holds stubs; TrimEnd('/') makes
            // GetDirectoryName go up one level instead of only dropping a trailing slash.
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(pasta, "stubs")))
                pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
            return pasta;
        }
    }
}
