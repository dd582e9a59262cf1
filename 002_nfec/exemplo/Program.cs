/*
 * Walks up from the executable's folder to the one holding nfe.txt and hands each tab-separated
 * line of that file to RegistroWindows.GravarValorDaChave. It then picks a public method of
 * nfec.nfecsharp by name and argument count from the command line, converts the arguments, invokes
 * it and prints the result. While the call runs, a one-second timer closes every open form and
 * echoes its text boxes to standard error. The exit code is 0 on success, 1 for an unknown method
 * and 2 when the method throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BACKUP_ARQUIVOS_DALSAFEN;

namespace exemplo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string pastaExemplo = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds nfe.txt, GetDirectoryName returns null at the root and
            // Path.Combine then throws.
            while (!File.Exists(Path.Combine(pastaExemplo, "nfe.txt")))
            {
                pastaExemplo = Path.GetDirectoryName(pastaExemplo.TrimEnd(Path.DirectorySeparatorChar));
            }
            string pastaDados = Environment.GetEnvironmentVariable("NFEC_DADOS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "nfec-exemplo");

            foreach (string linha in File.ReadAllLines(Path.Combine(pastaExemplo, "nfe.txt")))
            {
                if (linha.Trim() == string.Empty || linha.StartsWith("#"))
                {
                    continue;
                }
                // The split is capped at three parts so the value may itself contain tabs. A line
                // with one field leaves partes[1] out of range.
                string[] partes = linha.Split(new[] { '\t' }, 3);
                string valor = partes.Length > 2 ? partes[2].Replace("%EXEMPLO%", pastaExemplo).Replace("%DADOS%", pastaDados) : "";
                RegistroWindows.GravarValorDaChave(partes[0], partes[1], valor);
            }

            // The first method with a case-insensitive name match and exactly args.Length - 1
            // non-array parameters wins.
            MethodInfo metodo = args.Length == 0 ? null : typeof(nfec.nfecsharp).GetMethods()
                .FirstOrDefault(m => m.Name.Equals(args[0], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length - 1
                    && !m.GetParameters().Any(p => p.ParameterType.IsArray));
            if (metodo == null)
            {
                Console.Error.WriteLine("Uso: exemplo.exe <Metodo> [argumentos...]. Metodos:");
                // Only methods declared on nfecsharp itself are listed.
                foreach (MethodInfo m in typeof(nfec.nfecsharp).GetMethods().Where(m => m.DeclaringType == typeof(nfec.nfecsharp)))
                {
                    Console.Error.WriteLine("  " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")");
                }
                return 1;
            }

            object[] valores = metodo.GetParameters().Select((p, i) => Converte(args[i + 1], p.ParameterType)).ToArray();
            Timer fechaJanelas = new Timer { Interval = 1000 };
            fechaJanelas.Tick += (s, e) =>
            {
                // ToList copies OpenForms first, because Close removes forms from it during the
                // loop.
                foreach (Form janela in Application.OpenForms.Cast<Form>().ToList())
                {
                    string textos = string.Join("\n", janela.Controls.OfType<TextBoxBase>().Select(t => t.Text));
                    Console.Error.WriteLine("[janela fechada: " + janela.Text + "]" + (textos == "" ? "" : "\n" + textos));
                    janela.Close();
                }
            };
            fechaJanelas.Start();
            try
            {
                // A null return value prints an empty line.
                Console.WriteLine(metodo.Invoke(metodo.IsStatic ? null : new nfec.nfecsharp(), valores));
                return 0;
            }
            catch (TargetInvocationException erro)
            {
                // Only exceptions thrown inside the invoked method land here. Conversion errors
                // from Converte propagate out of Main.
                Console.Error.WriteLine("Erro: " + erro.InnerException.GetType().Name + ": " + erro.InnerException.Message);
                return 2;
            }
            finally
            {
                fechaJanelas.Stop();
            }
        }

        /// <summary>
        /// Booleans accept "1", "true" or "s" in any case; any other text is false. Other types use
        /// Convert.ChangeType with the current culture.
        /// </summary>
        static object Converte(string texto, Type tipo)
        {
            if (tipo == typeof(bool))
            {
                return texto == "1" || texto.Equals("true", StringComparison.OrdinalIgnoreCase) || texto.Equals("s", StringComparison.OrdinalIgnoreCase);
            }
            return Convert.ChangeType(texto, tipo);
        }
    }
}
