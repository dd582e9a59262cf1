/*
 * Exposes settings checks and XML signing to COM clients as the ProgId nfec.nfecsharp, plus native
 * entry points in nfedel.dll for printing and FCI loading. All of its methods read their
 * configuration from the current user's registry key HKCU\nfe (and HKCU\nfe\Email), opening and
 * closing the key on each call, so no state is shared between calls. ValidaRegistro runs every
 * settings check in turn, collects numbered messages and shows them in one modal dialog before
 * returning a pass/fail flag. validaCnpj supplies the CNPJ check-digit test used by
 * ValidaRegistro. DataCertificado and AssinarArquivoXML hand the configured certificate serial to
 * a util instance, which does the certificate work.
 */
using System;
using System.Data;
using System.IO;

using System.Runtime.InteropServices;

using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using System.Runtime.CompilerServices;

using System.Security;
using System.Security.Cryptography;

using System.Net.Sockets;

using System.Xml.Serialization;
using System.Collections;       // ArrayList
using System.Net.NetworkInformation;
using System.Web;

namespace nfec
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("nfec.nfecsharp")]
    public partial class nfecsharp : Infecsharp
    {
        #region DLL Import

        /// <summary>
        /// Ansi marshalling turns each string into a null-terminated byte string in the system code
        /// page. StdCall must match how the export was built, or the stack is left unbalanced after
        /// the call. The int result is passed back unchanged, and its meaning comes from the native
        /// library.
        /// </summary>
        [DllImport("nfedel.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int ImprimeDanfe(string pathXML, string pathPDF, int tipoImp, bool formSeguranca, string nProtDpec);

        /// <summary>
        /// Uses the same marshalling as ImprimeDanfe, but has no security-form flag. The protocol
        /// number is still passed as a string.
        /// </summary>
        [DllImport("nfedel.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int ImprimeDPEC(string pathXML, string pathPDF, int tipoImp, string nProtDpec);

        /// <summary>
        /// With no MarshalAs attribute, the bool return is read as a 4-byte Win32 BOOL, so any
        /// nonzero value becomes true.
        /// </summary>
        [DllImport("nfedel.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern bool ImprimeCCe(string pathCCe, string pathPDF, int imp);

        /// <summary>
        /// Neither CharSet nor CallingConvention is given, so the DllImport defaults apply: Ansi
        /// strings and the platform default convention, which is StdCall on Windows.
        /// </summary>
        [DllImport("nfedel.dll")]
        static extern bool CarregaFCI(string pathXml, string pathFile);
        #endregion

        #region "Constructor"
        //=========================================================
        // Constructor
        //=========================================================
        public nfecsharp()
        {
            // Every instance, including one created through COM by its ProgId, runs util.Autentica
            // before any method can be used. If that call throws, the object is never created.
            util.Autentica();
        }

        #endregion

        #region "Functions"

        //================   DataCertificado =====================
        public string DataCertificado()
        {
            // A fresh util is created on each call, so the certificate lookup keeps no state
            // between calls.
            util objCert = new util();
            // OpenSubKey returns null when HKCU\nfe does not exist. The key is opened with write
            // access even though it is only read here.
            RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);

            string datacert = string.Empty;

            try
            {

                // If NoSerieCertificado is missing, GetValue returns null and ToString throws. The
                // empty catch turns that, and any failure inside NfeDataCert, into an empty
                // result.
                datacert = objCert.NfeDataCert(rkApp.GetValue("NoSerieCertificado").ToString());

            }
            catch (Exception )
            {
                // Não fazer nada !

            }
            finally
            {

                // The key is closed on every path, whether or not the lookup succeeded.
                rkApp.Close();
            }

            // An empty string tells the caller that no certificate date was obtained.
            return datacert;
        }

        //================      validaCnpj ==================
        static private Boolean validaCnpj(String cnpj)
        {

            // Removes the usual separators so a formatted value is accepted, e.g.
            // "11.222.333/0001-81" becomes "11222333000181".
            cnpj = cnpj.Replace("/", "");
            cnpj = cnpj.Replace(".", "");
            cnpj = cnpj.Replace("-", "");

            // The all-zero number is rejected here on purpose. Its weighted sums are 0, both
            // remainders are 0, and check digits of 0 would otherwise pass the rule below.
            if (cnpj == "00000000000000") { return false; }

            // These are the weight digits. The first check digit uses characters 1..12
            // (5,4,3,2,9,8,7,6,5,4,3,2). The second uses characters 0..12
            // (6,5,4,3,2,9,8,7,6,5,4,3,2).
            const String validadorBase = "6543298765432";

            // Holds the 14 parsed digits. Indexes 12 and 13 are the two check digits being
            // verified.
            int[] cnpjIntArray = new int[14];
            // Slot 0 accumulates the weighted sum for the first check digit and slot 1 the sum for
            // the second.
            int[] somaPesosResto = new int[2] {
                0,
                0
            };
            int[] restoDivisaoPor11 = new int[2] {
                0,
                0
            };
            Boolean[] digitosSaoValidos = new Boolean[2] {
                false,
                false
            };

            try
            {

                // An input shorter than 14 characters makes Substring throw, and a non-digit makes
                // int.Parse throw. Both end in the catch and return false. Characters after the
                // fourteenth are never read.
                for (int i = 0; i < 14; i++)
                {
                    cnpjIntArray[i] = int.Parse(cnpj.Substring(i, 1));

                    if (i <= 11)
                    {

                        // The first sum covers only the 12 base digits, weighted by characters i+1
                        // of the weight string.
                        somaPesosResto[0] += (cnpjIntArray[i] * int.Parse(validadorBase.Substring(i + 1, 1)));

                    }

                    if (i <= 12)
                    {
                        // The second sum covers 13 digits, including the first check digit at
                        // index 12, weighted by character i.
                        somaPesosResto[1] += (cnpjIntArray[i] * int.Parse(validadorBase.Substring(i, 1)));

                    }
                }

                for (int i = 0; i < 2; i++)
                {
                    // Worked example for 11222333000181: sum 0 is 102, 102 % 11 = 3, expected
                    // digit 11 - 3 = 8. Sum 1 is 120, 120 % 11 = 10, expected digit 1. Both match,
                    // so it is valid.
                    restoDivisaoPor11[i] = somaPesosResto[i] % 11;

                    // A remainder of 0 or 1 would give 11 or 10, which is not a single digit, so
                    // the check digit must be 0.
                    if (restoDivisaoPor11[i] == 0 || restoDivisaoPor11[i] == 1)
                    {
                        digitosSaoValidos[i] = (cnpjIntArray[12 + i] == 0);

                    }
                    else
                    {
                        // Otherwise the check digit must equal 11 minus the remainder.
                        digitosSaoValidos[i] = (cnpjIntArray[12 + i] == (11 - restoDivisaoPor11[i]));
                    }
                }

                return (digitosSaoValidos[0] && digitosSaoValidos[1]);

            }
            catch
            {
                // Any parse or substring failure counts as an invalid CNPJ rather than an error
                // for the caller.
                return false;
            }
        }

        //================   ValidaRegistro =====================
        private bool ValidaRegistro()
        {

            // blnOk becomes false exactly when intQtdErros is incremented, so the returned flag
            // matches whether any message was collected.
            bool blnOk = true;
            int intQtdErros = 0;
            // Every check below reads through this one HKCU\nfe handle. It is closed only in the
            // outer finally, after the dialog.
            RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
            // Collects messages numbered "##n." in the order the checks run. The count shown in
            // the dialog header comes from the same counter.
            System.Text.StringBuilder strRetornoXML = new System.Text.StringBuilder();

            try
            {

                // Validar chave Ambiente
                try
                {
                    // A missing value makes GetValue return null and ToString throw. The catch
                    // then reports the parameter as not found. Each block below follows this same
                    // pattern, so one absent value yields one message for that block.
                    string ambiente = rkApp.GetValue("Ambiente").ToString();

                    // The non-short-circuit & is used, but both operands are plain comparisons, so
                    // the result is the same as with &&.
                    if (ambiente != "1" & ambiente != "2")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Ambiente configurado inválido. Valores válidos:" + "\r\n" +
                                             "1 - Produção;" + "\r\n"
                                             + "2 - Homologação." + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }
                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'Ambiente' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave AtivaTrace
                try
                {
                    string ativatrace = rkApp.GetValue("AtivaTrace").ToString();

                    if (ativatrace != "0" & ativatrace != "1")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor para trace configurado errado. Valores válidos:" + "\r\n" + "0 - Desativado;" + "\r\n" + "1 - Ativado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'AtivaTrace' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave CNPJ
                string CNPJ;
                try
                {
                    // The value is only checked for emptiness before the check-digit test, so an
                    // empty CNPJ gets its own message instead of the invalid-CNPJ one.
                    CNPJ = rkApp.GetValue("CNPJ").ToString();

                    if (CNPJ == string.Empty)
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Informe um valor válido para o parametro CNPJ." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                    else
                    {
                        // validaCnpj strips "/", "." and "-" itself, so a formatted CNPJ in the
                        // registry passes if its digits are valid.
                        if (!validaCnpj(CNPJ))
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". CNPJ (" + CNPJ + ") informado na chave de parametros é inválido." + "\r\n" + "\r\n");
                            blnOk = false;
                        }
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'CNPJ' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                //Validar chave DanfeCanhoto
                try
                {
                    string DanfeCanhoto;
                    DanfeCanhoto = rkApp.GetValue("DanfeCanhoto").ToString();

                    // Only the four values 1, 2, 4 and 5 are accepted here.
                    if (DanfeCanhoto != "1" && DanfeCanhoto != "2" && DanfeCanhoto != "4" && DanfeCanhoto != "5")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor para o parametro 'DanfeCanhoto' é inválido. Valores válidos: 1 - Canhoto na parte Inferior; 2 - Canhoto na parte inferior." + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'DanfeCanhoto' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave DanfeLogo
                try
                {

                    string DanfeLogo;

                    DanfeLogo = rkApp.GetValue("DanfeLogo").ToString();

                    // The logo setting must name an existing file. A relative path is resolved
                    // against the process's current directory.
                    if (!System.IO.File.Exists(DanfeLogo))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Path '" + DanfeLogo + " para logomarca não localizado.'" + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }
                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'DanfeLogo' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar Danfe TpDesc
                try
                {
                    string DanfeTpDesc = rkApp.GetValue("DanfeTpDesc").ToString();

                    if (DanfeTpDesc != "0" & DanfeTpDesc != "1" & DanfeTpDesc != "2"
                        & DanfeTpDesc != "3")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'DanfeTpDesc'. Valores esperados:" + "\r\n" +
                                             "0 - Oculta coluna desconto;" + "\r\n" +
                                             "1 - Desconto em %;" + "\r\n" +
                                             "2 - Desconto em R$." + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'DanfeTpDesc' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave DataPacket
                try
                {
                    // The value is trimmed before File.Exists, so stray spaces in the registry do
                    // not cause a false "not found".
                    string DataPacket = rkApp.GetValue("DataPacket").ToString().Trim();

                    if (!System.IO.File.Exists(DataPacket))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Path '" + DataPacket + "' do arquivo XTR não localizado.'" + "\r\n" + "Verificar parametro 'DataPacket'" + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                    else
                    {
                        // The file is scanned line by line for the "xTexto" marker, which decides
                        // whether the XTR file is treated as compatible.
                        System.IO.StreamReader sr = new System.IO.StreamReader(DataPacket);
                        bool blnPathXTR = false;
                        try
                        {

                            while (!sr.EndOfStream)
                            {

                                // IndexOf > 0 requires the marker to appear after the first
                                // character of a line. A line that starts with "xTexto" does not
                                // count. Scanning stops at the first match.
                                if (sr.ReadLine().IndexOf("xTexto") > 0)
                                {
                                    blnPathXTR = true;
                                    break;
                                }
                            }

                        }
                        finally
                        {
                            // The reader is closed even if ReadLine throws. Such an IO error then
                            // reaches the outer catch and is reported as the parameter not being
                            // found.
                            sr.Close();
                        }

                        if (!blnPathXTR)
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". Versão do arquivo XTR incompatível. Verificar parametro 'DataPacket'." + "\r\n" + "\r\n");
                            blnOk = false;
                        }
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'DataPacket' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave DataPacketFormSeg
                try
                {
                    // This performs the same existence and marker test for the security-form XTR
                    // file. Unlike DataPacket, this value is not trimmed before use.
                    string DataPacketFormSeg = rkApp.GetValue("DataPacketFormSeg").ToString();

                    if (!System.IO.File.Exists(DataPacketFormSeg))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Path '" + DataPacketFormSeg + "' do arquivo XTR não localizado.'" + "\r\n" + "Verificar parametro 'DataPacketFormSeg'" + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                    else
                    {
                        System.IO.StreamReader sr = new System.IO.StreamReader(DataPacketFormSeg);
                        bool blnPathXTR = false;
                        try
                        {

                            while (!sr.EndOfStream)
                            {

                                if (sr.ReadLine().IndexOf("xTexto") > 0)
                                {
                                    blnPathXTR = true;
                                    break;
                                }
                            }

                        }
                        finally
                        {
                            sr.Close();
                        }

                        if (!blnPathXTR)
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". Versão do arquivo XTR incompatível. Verificar parametro 'DataPacket'." + "\r\n" + "\r\n");
                            blnOk = false;
                        }
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'DataPacketFormSeg' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar NoSerieCertificado
                try
                {

                    string NoSerieCertificado;
                    NoSerieCertificado = rkApp.GetValue("NoSerieCertificado").ToString();

                    // Only an empty serial is rejected. "xxx" passes, and the message text
                    // describes it as asking the user to choose a certificate.
                    if (NoSerieCertificado == string.Empty)
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'NoSerieCertificado'. Valores esperados:" + "\r\n" +
                                             "xxx - Solicita a escolha do certificado;" + "\r\n" +
                                             "[numero serie] - Utiliza o certificado identificado pelo numero de serie." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'NoSerieCertificado' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar PathPrincipal
                try
                {

                    string PathPrincipal;
                    // Each required folder under PathPrincipal is checked in its own try block,
                    // re-reading the value each time. A missing folder therefore does not stop the
                    // later checks. A missing PathPrincipal adds one "not found" message per
                    // block, thirteen in all when the CCe check is included.
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    // Each of the blocks that follow tests one more fixed subfolder in the nfe
                    // tree in the same way. Every subfolder is required.
                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\assinado"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\assinado' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\assinado\\cancelamento"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\assinado\\cancelamento' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\assinado\\inutilizacao"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\assinado\\inutilizacao' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\gerados"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\gerados' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\PDF"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\PDF' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\procNFe"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\procNFe' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\lotes"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\lotes' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\lotes\\transmitidos"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\lotes\\transmitidos' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\retornos"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\retornos' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                try
                {

                    string PathPrincipal;
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString().Trim();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\schemas"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\schemas' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar TipoDanfe
                try
                {
                    // The only accepted values are "1" and "2".
                    string TipoDanfe = rkApp.GetValue("TipoDanfe").ToString();

                    if (TipoDanfe != "1" & TipoDanfe != "2")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'TipoDanfe'. Valores esperados:" + "\r\n"
                                             + "1 - DANFE Retrato;" + "\r\n"
                                             + "2 - DANFE Paisagem." + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'TipoDanfe' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");

                    blnOk = false;
                }

                // Validar TotalizarCfop
                try
                {
                    string TotalizarCfop = rkApp.GetValue("TotalizarCfop").ToString();

                    if (TotalizarCfop != "0" & TotalizarCfop != "1")
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'TotalizarCfop'. Valores esperados:" + "\r\n"
                                             + "0 - Opção desativada;" + "\r\n"
                                             + "1 - Opção ativada." + "\r\n" + "\r\n");
                        blnOk = false;
                    }

                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'TotalizarCfop' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar chave Val-ASS
                try
                {

                    string ValASS;
                    ValASS = rkApp.GetValue("Val-ASS").ToString();

                    // Val-ASS and VerProc below are only checked for being non-empty. Their
                    // content is not otherwise inspected.
                    if (ValASS == string.Empty)
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'Val-ASS'. Contate o administrador de sistemas." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'Val-ASS' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                //Validar Parâmetros
                // Validar chave VerProc
                try
                {

                    string VerProc = rkApp.GetValue("VerProc").ToString();

                    if (VerProc == string.Empty)
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'VerProc'. Contate o administrador de sistemas." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'VerProc' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                //Validar EMAIL
                try
                {
                    // The Email subkey is opened read-only. If it is missing, rkEmail is null and
                    // the resulting exception lands in the outer email catch. Porta, ServidorSMTP
                    // and SSL must all exist, even when no SMTP server is set.
                    RegistryKey rkEmail = Registry.CurrentUser.OpenSubKey("nfe\\Email", false);
                    string Porta = rkEmail.GetValue("Porta").ToString().Trim();
                    string ServidorSMTP = rkEmail.GetValue("ServidorSMTP").ToString().Trim();
                    string SSl = rkEmail.GetValue("SSL").ToString().Trim();
                    rkEmail.Close();

                    // A blank SMTP server skips every email check, including the connection test.
                    if (ServidorSMTP != string.Empty)
                    {
                        if (Porta == string.Empty)
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'nfe\\eMail\\Porta'. Contate o administrador de sistemas." + "\r\n" + "\r\n");
                            blnOk = false;

                        }
                        else
                        {
                            try
                            {
                                // The port is parsed only to prove that it is numeric. The parsed
                                // value is discarded.
                                int intPorta = int.Parse(Porta);
                            }

                            catch
                            {
                                intQtdErros++;
                                strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'nfe\\eMail\\Porta'. Contate o administrador de sistemas." + "\r\n" + "\r\n");
                                blnOk = false;
                            }

                        }

                        if (SSl == string.Empty)
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor '" + SSl + "' inválido para o parâmetro 'nfe\\eMail\\SSL'. Valores Válidos:" + "\r\n" +
                                                "0 - Inativo" + "\r\n" +
                                                "1 - Ativo." + "\r\n" + "\r\n");
                            blnOk = false;

                        }
                        else
                        {
                            try
                            {
                                // Parsing first sends non-numeric text to the catch. Numeric
                                // values other than "0" or "1" get the same message from the inner
                                // test.
                                int SSLint = int.Parse(SSl);
                                if (SSl != "0" & SSl != "1")
                                {
                                    intQtdErros++;
                                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor '" + SSl + "' inválido para o parâmetro 'nfe\\eMail\\SSL'. Valores Válidos:" + "\r\n" +
                                                    "0 - Inativo" + "\r\n" +
                                                    "1 - Ativo." + "\r\n" + "\r\n");
                                    blnOk = false;
                                }
                            }

                            catch
                            {
                                intQtdErros++;
                                strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor '" + SSl + "' inválido para o parâmetro 'nfe\\eMail\\SSL'. Valores Válidos:" + "\r\n" +
                                                    "0 - Inativo" + "\r\n" +
                                                    "1 - Ativo." + "\r\n" + "\r\n");
                                blnOk = false;

                            }

                        }

                        // This is a live TCP connection to the configured server and port. It
                        // blocks until it connects or the socket fails, and the client is disposed
                        // right after. An empty or non-numeric port makes Convert.ToInt32 throw
                        // here as well, so a bad port is counted twice.
                        try
                        {
                            using (TcpClient cliente = new TcpClient())
                            cliente.Connect(ServidorSMTP, Convert.ToInt32(Porta));
                        }
                        catch
                        {
                            intQtdErros++;
                            strRetornoXML.Append("##" + intQtdErros.ToString() + ". Não foi possível estabelecer uma conexão com o host " + ServidorSMTP + "\r\n" + "Verifique a configuração dos parametros: Host e Porta." + "\r\n" + "\r\n");
                            blnOk = false;

                        }
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'nfe\\eMail' não foi localizado ou com divergências." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;

                }

                //Validar data vencimento certificado
                try
                {
                    string datavencimento;
                    // The value must parse as an int. A missing, empty or non-numeric value throws
                    // and is reported by the catch with the list of accepted meanings.
                    datavencimento = rkApp.GetValue("AvisoExpiraCertificado").ToString();
                    int dias;
                    dias = int.Parse(datavencimento);

                    if (datavencimento == string.Empty)
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Valor inválido para o parametro 'AvisoExpiraCertificado'. Informe:." + "\r\n" + "0 - Desativar aviso de expiração de certificado;" + "\r\n" + "> 0 Definir a quantidade de dias para aviso regressivo de expiração do certificado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'AvisoExpiraCertificado' não localizado ou valor inválido. Informe:." + "\r\n" + "0 - Desativar aviso de expiração de certificado;" + "\r\n" + "> 0 Definir a quantidade de dias para aviso regressivo de expiração do certificado." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                // Validar PathPrincipal\nfe\arquivos\CCe
                try
                {

                    string PathPrincipal;
                    // Unlike the other PathPrincipal checks, this value is not trimmed before the
                    // CCe folder is tested.
                    PathPrincipal = rkApp.GetValue("PathPrincipal").ToString();

                    if (!System.IO.Directory.Exists(PathPrincipal + "\\nfe\\arquivos\\CCe"))
                    {
                        intQtdErros++;
                        strRetornoXML.Append("##" + intQtdErros.ToString() + ". Diretório '" + PathPrincipal + "\\nfe\\arquivos\\CCe' não localizado." + "\r\n" + "\r\n");
                        blnOk = false;
                    }
                }

                catch
                {
                    intQtdErros++;
                    strRetornoXML.Append("##" + intQtdErros.ToString() + ". Parametro 'PathPrincipal' não foi localizado." + "\r\n" + "Atualize a chave de parametros para esta versão." + "\r\n" + "\r\n");
                    blnOk = false;
                }

                //Retorno em tela
                if (intQtdErros > 0)
                {
                    // The dialog is shown only when at least one check failed. ShowDialog is
                    // modal, so the caller, including a COM client, waits until the user closes
                    // it.
                    frmMsg frmMensagem = new frmMsg();
                    frmMensagem.Text = "Validação - Alerta";
                    frmMensagem.txtMsg.Text = "Atenção! " + intQtdErros.ToString() + " erro(s) identificado(s)." + "\r\n" + "\r\n";
                    // Concatenating the StringBuilder with a string calls its ToString, appending
                    // all collected messages after the header.
                    frmMensagem.txtMsg.Text = frmMensagem.txtMsg.Text + strRetornoXML;
                    // Setting SelectionLength to 0 stops the message text from appearing
                    // highlighted when the dialog opens.
                    frmMensagem.txtMsg.SelectionLength = 0;
                    frmMensagem.ShowDialog();
                }

            }

            finally
            {
                // The key is closed only after the dialog has been dismissed, on every path.
                rkApp.Close();
            }

            // Returns true only when no check reported an error.
            return blnOk;
        }

        //================   AssinarArquivoXML =====================

        public string AssinarArquivoXML(string pathArquivo, string tagURI)
        {
            // Signing proceeds only when ValidaLicenca returns true. Otherwise the fixed failure
            // text is returned without touching the registry, so callers must tell success from
            // failure by the returned string.
            if (ValidaLicenca())
            {

                util objCert = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);

                string retorno = string.Empty;
                // "xxx" is the serial used when the registry holds exactly that value, which the
                // settings check describes as asking for a certificate choice.
                string serie = "xxx";

                // Any other serial has its spaces removed and is upper-cased, e.g. "ab 12 cd"
                // becomes "AB12CD". A missing value throws at this point, before the try, so the
                // exception goes to the caller instead of producing the message below.
                if (rkApp.GetValue("NoSerieCertificado").ToString() != "xxx")
                {
                    serie = rkApp.GetValue("NoSerieCertificado").ToString().Replace(" ", "").ToUpper();
                }
                else
                {
                    serie = rkApp.GetValue("NoSerieCertificado").ToString();
                }

                try
                {

                    // The file path and tagURI are passed through unchanged. On success, the
                    // result is whatever AssinarXML returns.
                    retorno = objCert.AssinarXML(pathArquivo, serie, tagURI);

                }
                catch (Exception objExc)
                {
                    // retorno is still empty here because the assignment never completed. The
                    // method therefore returns what util.MostrarMensagem gives back for a warning
                    // that shows "Erro 95", the exception message and the file path.
                    retorno = retorno + util.MostrarMensagem("Erro 95 - AssinarXMLNFe." + "\r\n" + objExc.Message + "\r\n" + pathArquivo, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                finally
                {

                    // The key is closed after either a successful signing or the error message.
                    rkApp.Close();
                }

                return retorno;
            }
            else return "Falha na assinatura.";
        }


        #endregion

    }

}
