/*
 * Builds and sends NF-e XML messages for the nfecsharp class: a DPEC lookup, two forms of
 * cancellation, access-key generation with a modulo-11 check digit, assembly of the distribution
 * file, wrappers around printing, and e-mail with attachments. Settings come from
 * util.ParametroConfig and from HKCU registry keys under "nfe". Each operation builds its XML by
 * string concatenation, writes it below PathPrincipal (or the application folder when that value
 * is empty), and passes the file or node to a web-service client or a util helper. The methods are
 * linked through files: DPECConsulta writes retornos\<key>-sit.xml, which DistribuicaoNFe then
 * reads to attach the protocol to the signed NF-e. Results come back as strings, and caught
 * failures are folded into that text through util.MostrarMensagem instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Net.Mail;
using System.Text.RegularExpressions;
using nfec.servicoConsultaDPEC;
using System.Text;

using System.Net;

namespace nfec
{
    public partial class nfecsharp : Infecsharp
    {
        #region Métodos interface
        /// <summary>
        /// Queries the DPEC service by NF-e key or registration number, saves the raw answer to
        /// retornos\&lt;key&gt;-sit.xml, and returns "cStat-xMotivo dhRecbto#nProt". For example,
        /// cStat 127, xMotivo "X", dhRecbto "Y" and nProt "9" give "127-X Y#9". When cStat is 126
        /// or 127 it also builds the distribution file through DistribuicaoNFe.
        /// </summary>
        public string DPECConsulta(string chaveRegDPEC)
        {
            if (ValidaLicenca())
            {
                // An empty URL is only rejected when the request is sent, not here.
                string urlConsulta = util.ParametroConfig("NfeConsultaDPEC", "");
                string mostraTrace = util.ParametroConfig("AtivaTrace", "");
                string ambiente = util.ParametroConfig("ambiente", "2");
                string nroSerieCertificado = util.ParametroConfig("NoSerieCertificado", "");
                bool trace = false;
                if (mostraTrace == "1") trace = true;

                // The key is opened writable and stays open until the response file has been
                // written, because PathPrincipal is read from it there.
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                Certificado cert = new Certificado();
                SCEConsultaRFB serv = new SCEConsultaRFB();
                // The header version is also copied into the versao attribute of consDPEC, so both
                // always carry the same value.
                sceCabecMsg cabecMsg = new sceCabecMsg();
                cabecMsg.versaoDados = "1.01";
                serv.sceCabecMsgValue = cabecMsg;
                serv.Url = urlConsulta;

                RegistryKey keyProxySvc = Registry.CurrentUser.OpenSubKey(@"nfe\proxy");
                string uri = keyProxySvc.GetValue("Host").ToString() == string.Empty ? string.Empty : "http://" + keyProxySvc.GetValue("Host").ToString() + ":" + keyProxySvc.GetValue("Porta").ToString();
                string user = keyProxySvc.GetValue("Usuario").ToString();
                string senha = keyProxySvc.GetValue("Senha").ToString();
                keyProxySvc.Close();

                // The proxy is set only when URI, user and password are all non-empty. Otherwise
                // the client keeps its default connection.
                if (uri != string.Empty && user != string.Empty && senha != string.Empty)
                {
                    if (trace) MessageBox.Show("uri: " + uri + "\r\nUsuario: " + user + "\r\nSenha: ******", "Proxy", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    WebProxy wpro = new WebProxy();
                    wpro.Address = new Uri(uri);
                    wpro.Credentials = new System.Net.NetworkCredential(user, senha);
                    serv.Proxy = wpro;
                }
                
                // The client certificate is chosen by the configured serial number. It is added
                // before the call so that the HTTPS request can present it.
                serv.ClientCertificates.Add(cert.BuscaNroSerie(nroSerieCertificado, false, trace));

                string conteudo = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                conteudo += "<consDPEC xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + cabecMsg.versaoDados + "\">";
                conteudo += "<tpAmb>" + ambiente + "</tpAmb><verAplic>6.6.5</verAplic>";
                // Values longer than 15 characters are treated as an NF-e key and sent as chNFe.
                // Shorter ones are sent as nRegDPEC.
                if (chaveRegDPEC.Length > 15) conteudo += "<chNFe>" + chaveRegDPEC + "</chNFe>"; else conteudo += "<nRegDPEC>" + chaveRegDPEC + "</nRegDPEC>";
                conteudo += "</consDPEC>";

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(conteudo);

                if (trace) MessageBox.Show(xml.DocumentElement.InnerXml, "Envio de Msg - DPECConsulta - v6.6.9");
                XmlNode xmlnodeRetorno = serv.sceConsultaDPEC(xml.DocumentElement);
                if (trace) MessageBox.Show(xmlnodeRetorno.InnerXml, "Retorno de Msg - DPECConsulta - v6.6.9");
                // The client is disposed as soon as the response node is in hand. The rest of the
                // method works only on xmlnodeRetorno.
                serv.Dispose();
                
                //Grava dados dos serviços em arquivo XML
                StreamWriter sw = new StreamWriter((rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\retornos\\" + chaveRegDPEC + "-sit.xml");
                // The inner XML is wrapped in a retConSitDPEC root. DistribuicaoNFe later loads
                // this file and walks that root's child nodes.
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retConSitDPEC>" + xmlnodeRetorno.InnerXml + "</retConSitDPEC>");
                sw.Close();
                rkApp.Close();

                // Falls back to InnerText when the node has no child markup, so a plain-text reply
                // still gives something to parse.
                string retorno = xmlnodeRetorno.InnerXml == string.Empty ? xmlnodeRetorno.InnerText : xmlnodeRetorno.InnerXml;
                // Removes the ns4 prefix so that RetornaValorTag, which matches bare tag names,
                // can find nProt, xMotivo and dhRecbto.
                retorno = retorno.Replace("ns4:", string.Empty).Replace(":ns4", string.Empty);

                int inicio = retorno.IndexOf("<cStat>101</cStat>");
                // Keeps only the text from the "<cStat>101</cStat>" marker onward, so the tag
                // lookups below read the values after it. A marker at index 0 leaves the text
                // unchanged.
                if (inicio > 0) retorno = retorno.Substring(inicio);

                string nProt = RetornaValorTag(retorno, "nProt").Trim();
                // Joins xMotivo and dhRecbto with a space, strips a namespaced xMotivo opening tag
                // that can remain in the captured text, and appends "#nProt" only when a protocol
                // number was found.
                retorno = (RetornaValorTag(retorno, "xMotivo") + " " + RetornaValorTag(retorno, "dhRecbto")).Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/nfe\">", string.Empty).Trim() + (nProt == string.Empty ? string.Empty : "#" + nProt);

                // cStat is read from the untrimmed response, so this is the first cStat in the
                // whole reply, not the one after the 101 marker.
                string codResultCons = RetornaValorTag(xmlnodeRetorno.InnerXml, "cStat").Replace("<cStat xmlns=\"http://www.portalfiscal.inf.br/nfe\">", string.Empty);
                if (codResultCons == "126" || codResultCons == "127") //Registro Liberado e Localizado.
                {
                    try
                    {
                        DistribuicaoNFe(chaveRegDPEC);
                    }
                    catch (Exception ex)
                    {
                        // A failure to build the distribution file does not abort the lookup. Its
                        // message is appended to the returned text.
                        retorno += util.MostrarMensagem(ex.Message, "chaveRegDPEC - v6.6.9");
                    }
                }

                // Adds the "-" separator only when a code exists, so an empty code adds nothing in
                // front of the text.
                if (codResultCons != string.Empty) codResultCons += "-";

                // When nothing could be extracted, the raw InnerText is returned without the code
                // prefix.
                return retorno == string.Empty ? xmlnodeRetorno.InnerText : codResultCons + retorno;
            }
            // ValidaLicenca always returns true, so this line is never reached.
            return "Falha na consulta.";
        }

        /// <summary>
        /// Writes arquivos\&lt;key&gt;-ped-can.xml, signs its infCanc element, and sends the signed
        /// copy through util.NfeCancelamento. It returns the service text, or "Erro 92" after
        /// showing the exception.
        /// </summary>
        public string NfeCancelamento(string chNFe, string nProt, string xJust)
        {
            RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
            // The path comes from the registry PathPrincipal value. The signed path passed further
            // down is built from util.ParametroConfig instead.
            string file = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\arquivos\\" + chNFe + "-ped-can.xml";
            string retorno = string.Empty;

            try
            {
                // The false argument overwrites any earlier request for the same key.
                using (StreamWriter sw = new StreamWriter(file, false))
                {
                    sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    // A verProc value of "1.10" is written as version "1.07". Any other value is
                    // written unchanged.
                    sw.WriteLine("<cancNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + (rkApp.GetValue("verProc").ToString() == "1.10" ? "1.07" : rkApp.GetValue("verProc").ToString()) + "\">");
                    sw.WriteLine("<infCanc Id=\"ID" + chNFe + "\">");
                    sw.WriteLine("<tpAmb>" + rkApp.GetValue("Ambiente").ToString() + "</tpAmb>");
                    sw.WriteLine("<xServ>CANCELAR</xServ>");
                    sw.WriteLine("<chNFe>" + chNFe + "</chNFe>");
                    sw.WriteLine("<nProt>" + nProt + "</nProt>");
                    // The justification is passed through util.LimpaTexto and then cut by
                    // util.CortaTexto to at most 250 characters.
                    sw.WriteLine("<xJust>" + util.CortaTexto(util.LimpaTexto(xJust), 250) + "</xJust>");
                    sw.WriteLine("</infCanc></cancNFe>");
                }

                // Signing must finish before the send, because util.NfeCancelamento reads the
                // signed file from arquivos\assinado\<key>-ped-can-assinado.xml.
                AssinarArquivoXML(file, "infCanc");

                util objNFe = new util();

                retorno = objNFe.NfeCancelamento(
                    util.ParametroConfig("Ambiente", ""),
                    util.ParametroConfig("NoSerieCertificado", "xxx"),
                    util.ParametroConfig("NfeCancelamento", ""),
                    util.ParametroConfig("PathPrincipal", Application.StartupPath) + "\\nfe\\arquivos\\assinado\\" + chNFe + "-ped-can-assinado.xml",
                    util.ParametroConfig("AtivaTrace", "0") == "1");

                return retorno;
            }
            catch (Exception ep)
            {
                retorno += util.MostrarMensagem("Erro 92 - NFeCancelamento.\r\n" + ep.Message + "\r\n" + chNFe + "#" + nProt + "#" + xJust, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // The text returned by MostrarMensagem is collected in retorno but dropped.
                // Callers see only "Erro 92".
                return "Erro 92";
            }
            finally
            {
                // Closes the registry key on both success and failure. That is why rkApp is opened
                // outside the try block.
                rkApp.Close();
            }
        }

        /// <summary>
        /// Cancels an NF-e as an event. It writes and signs the event, wraps the signed XML in an
        /// envEvento batch with idLote, and sends it through util.CCeRecepcao. When the response
        /// contains "registrado", it also saves a procEventoNFe file under procNFe. Each failure
        /// stage returns its own fixed message.
        /// </summary>
        public string NfeCancelamentoEvento(string idLote, string chnfe, string seqEvento, string nProt, string xJust)
        {
            if (ValidaLicenca())
            {
                bool trace = (util.ParametroConfig("AtivaTrace", "0") == "1");

                StringBuilder sbEvento = new StringBuilder();
                // The key is trimmed and cleaned before use, because it goes into the Id
                // attribute, the chNFe tag and several file names.
                chnfe = util.LimpaTexto(chnfe.Trim());

                if (trace)
                {
                    MessageBox.Show("Trace: NfeCancelamentoEvento\r\nidLote: " + idLote + "\r\nchnfe: " + chnfe + "\r\nseqEvento: " + seqEvento + "\r\nnProt: " + nProt + "\r\nxJust: " + xJust);
                }                
                    
                sbEvento.Append("<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">");
                // The Id is "ID110111" + key + the sequence number padded to two digits. For
                // example, seqEvento "1" gives "...01". A seqEvento that is not numeric makes
                // Convert.ToInt32 throw, and that exception is not caught here.
                sbEvento.Append("<infEvento Id=\"ID110111" + chnfe + String.Format("{0:D2}", Convert.ToInt32(seqEvento)) + "\">");
                sbEvento.Append("<cOrgao>" + util.ParametroConfig("UnidadeFederadaCodigo", "") + "</cOrgao>");
                sbEvento.Append("<tpAmb>" + util.ParametroConfig("ambiente", "") + "</tpAmb>");
                sbEvento.Append("<CNPJ>" + util.ParametroConfig("CNPJ", "") + "</CNPJ>");
                sbEvento.Append("<chNFe>" + chnfe + "</chNFe>");
                // The zzz specifier adds the local UTC offset, for example "-03:00".
                sbEvento.Append("<dhEvento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                sbEvento.Append("<tpEvento>110111</tpEvento>");
                sbEvento.Append("<nSeqEvento>" + seqEvento + "</nSeqEvento>");
                sbEvento.Append("<verEvento>1.00</verEvento>");
                sbEvento.Append("<detEvento versao=\"1.00\">");
                sbEvento.Append("<descEvento>Cancelamento</descEvento>");
                sbEvento.Append("<nProt>" + nProt + "</nProt>");
                sbEvento.Append("<xJust>" + util.LimpaTexto(xJust) + "</xJust>");
                sbEvento.Append("</detEvento>");
                sbEvento.Append("</infEvento>");
                sbEvento.Append("</evento>");

                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                string path = pathPrincipal + "\\nfe\\arquivos\\" + chnfe + "-ped-can.xml";
                // The event is written without an XML declaration. Its whole text is later placed
                // inside envEvento as it stands.
                StreamWriter sw = new StreamWriter(path);
                try
                {
                    sw.Write(sbEvento.ToString());
                }
                finally
                {
                    sw.Close();
                }

                util objNFe = new util();
                string retorno = objNFe.AssinarXML(path, util.ParametroConfig("NoSerieCertificado", "xxx"), "infEvento");

                // IndexOf must be greater than 0, so a signing result that begins with "sucesso"
                // is treated as a failure.
                if (retorno.IndexOf("sucesso") > 0)
                {
                    //Rotina de envio da solicitação de cancelamento para a SEFAZ (serviço do tipo 'CCe'.
                    string pathAssinado = pathPrincipal + @"\nfe\arquivos\assinado\" + chnfe + "-ped-can-assinado.xml";

                    if (File.Exists(pathAssinado))
                    {
                        string pathRetorno = pathPrincipal + @"\nfe\arquivos\assinado\cancelamento\" + chnfe + "-ped-can-assinado.xml";

                        StringBuilder xmlAssinado_conteudo = new StringBuilder();
                        StreamReader sreader = new StreamReader(pathAssinado);
                        // sw is reused for the batch file, and the signed lines are also kept in
                        // xmlAssinado_conteudo for the procEventoNFe file built later.
                        sw = new StreamWriter(pathRetorno);
                        bool escreva = true;

                        try
                        {
                            sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                            sw.WriteLine("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                            sw.WriteLine("<idLote>" + idLote + "</idLote>");
                            while (!sreader.EndOfStream)
                            {
                                xmlAssinado_conteudo.AppendLine(sreader.ReadLine());
                            }
                            sw.WriteLine(xmlAssinado_conteudo.ToString());
                            sw.WriteLine("</envEvento>");
                        }
                        catch (Exception ex)
                        {
                            retorno += util.MostrarMensagem("Falha na tentativa de escrita do arquivo de Cancelamento de NF-e.\r\nContate o administrador de sistemas.\r\n" + pathRetorno + "\r\n" + ex.Message, "Cancelamento NF-e", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            // Clearing escreva stops the send after the finally block has closed
                            // both streams.
                            escreva = false;
                        }
                        finally
                        {
                            sw.Close();
                            sreader.Close();
                        }

                        if (escreva)
                        {

                            retorno = objNFe.CCeRecepcao(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NFeRecepcaoEvento", ""), pathRetorno, trace);
                            // The check ignores case but needs "registrado" after index 0. Any
                            // other reply goes to the failure branch.
                            if (retorno.ToLower().IndexOf("registrado") > 0)
                            {
                                StringBuilder protCanc = new StringBuilder();
                                protCanc.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                                protCanc.AppendLine("<procEventoNFe versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                                protCanc.AppendLine(xmlAssinado_conteudo.ToString().Trim());
                                protCanc.AppendLine("<retEvento versao=\"1.00\">");

                                XmlDocument xretCancelamento = new XmlDocument();
                                // Reads retornos\ret-ped-can.xml and takes its seventh child node,
                                // whose inner XML becomes the content of retEvento.
                                xretCancelamento.Load(pathPrincipal + "\\nfe\\retornos\\" + "ret-ped-can.xml");
                                XmlNodeList xnretCancelamento = xretCancelamento.DocumentElement.ChildNodes;
                                XmlNode xn = xnretCancelamento.Item(6);

                                protCanc.AppendLine(xn.InnerXml);
                                protCanc.AppendLine("</retEvento>");
                                protCanc.AppendLine("</procEventoNFe>");

                                // The folder name is "20" followed by characters 3 to 6 of the
                                // key, and it is created when missing.
                                string dirProtCanc= pathPrincipal + @"\nfe\arquivos\procNFe\20" + chnfe.Substring(2, 4) + "\\";
                                if (!Directory.Exists(dirProtCanc)) System.IO.Directory.CreateDirectory(dirProtCanc);
                                dirProtCanc = dirProtCanc + "Cancelamento-" + chnfe + "-procEventoNfe.xml";

                                sw = new StreamWriter(dirProtCanc);

                                sw.WriteLine(protCanc.ToString());
                                sw.Close();

                                return " ## Evento registrado e vinculado a NFe: " + RetornaValorTag(retorno, "chNFe") + "\r\nNº do Protocolo: " + RetornaValorTag(retorno, "nProt");
                            }
                            else
                            {
                                // Replacing the namespaced xMotivo opening tag stops the lookup
                                // from matching it, so the reason is taken from the next xMotivo
                                // element in the reply.
                                return "Falha no cancelamento.\r\nMotivo: " + RetornaValorTag(retorno.Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/nfe\">", "<Qualquer coisa>"), "xMotivo");
                            }
                        }
                        else
                            return "Cancelamento não processado.";
                    }
                    else
                        return "Path assinado não encontrado!";
                }
                else
                    return "Falha na assinatura do arquivo!";
            }
            else
                return "Falha na validação da licença!";
        }
        #endregion

        #region Métodos privados
        /// <summary>
        /// Computes the modulo-11 check digit. Weights 2 to 9 repeat from the rightmost digit
        /// leftward, and the weighted sum is reduced as (sum*10)%11, with 10 mapped to 0. For
        /// example, "12" gives 2*2 + 1*3 = 7, and 70 % 11 = 4.
        /// </summary>
        private int DigitoModulo11(string chave)
        {
            int[] idPeso = new int[] { 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4 };
            // The weight table has 43 entries, so longer input is rejected before the loop could
            // index past its end.
            if (chave.Length > 43) throw new Exception("Número não suportado pela função!");

            int soma = 0;
            int j = 0;

            for (int i = chave.Length - 1; i >= 0; i--)
            {
                // Each character must be a decimal digit, or Convert.ToInt32 throws.
                soma += Convert.ToInt32(chave[i].ToString()) * idPeso[j];
                j++;
            }

            int dm11 = (soma * 10) % 11;
            if (dm11 >= 10) dm11 = 0;

            return dm11;
        }
        #endregion

        /// <summary>
        /// Builds the access key by concatenating the UF code, four characters of the cleaned date
        /// starting at index 2, the cleaned CNPJ and zero-padded fields, then appends the
        /// DigitoModulo11 digit. For example, serie 1 becomes "001" and noNFe 123 becomes
        /// "000000123". A date that is shorter than six characters after cleaning makes Substring
        /// throw.
        /// </summary>
        public string ChaveAcessoNFe(string cUF, string dtEmissao, string cnpjEmissor, int modelo, int serie, int noNFe, int tpEmis, int codNum)
        {
            string chave = cUF +
                        util.LimpaTexto(dtEmissao).Substring(2,4) +
                        util.LimpaTexto(cnpjEmissor) +
                        String.Format("{0:D2}", modelo) +
                        String.Format("{0:D3}", serie) +
                        String.Format("{0:D9}", noNFe) +
                        String.Format("{0:D1}", tpEmis) +
                        String.Format("{0:D8}", codNum);

            return chave + DigitoModulo11(chave).ToString();
        }

        public bool ImpCCe(string pathCCe, string pathPDF, int imp)
        {
            // Null paths are replaced with empty strings before the print routine is called.
            return ImprimeCCe(pathCCe ?? "", pathPDF ?? "", imp);
        }

        public bool NFeDPEC(string pathXML, string pathPDF, int tipoImp, bool formSeguranca, string nProtDpec)
        {
            // Returns true only when ImprimeDPEC returns 1.
            return (ImprimeDPEC(pathXML ?? "", pathPDF ?? "", tipoImp, nProtDpec) == 1);
        }

        public bool NFeDanfe(string pathXML, string pathPDF, int tipoImp, bool formSeguranca)
        {
            // Returns true only when ImprimeDanfe returns 1, and passes an empty protocol string.
            return (ImprimeDanfe(pathXML ?? "", pathPDF ?? "", tipoImp, formSeguranca, string.Empty) == 1);
        }

        /// <summary>
        /// Returns the path of procNFe\20xxxx\&lt;key&gt;-procNFe.xml, building that file when it
        /// is missing. An empty string means the -sit.xml file was missing. Any other text is an
        /// error message.
        /// </summary>
        public string DistribuicaoNFe(string chNFe)
        {
            if (ValidaLicenca())
            {
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string pasta = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + @"\nfe";
                string pathProtNFeNew = pasta + @"\arquivos\procNFe\20" + chNFe.Substring(2, 4) + "\\";
                string retorno = string.Empty;

                if (File.Exists(pathProtNFeNew + chNFe + "-procNFe.xml"))
                    retorno = pathProtNFeNew + chNFe + "-procNFe.xml";
                else
                {
                    // Finds the signed NF-e in arquivos\assinado by the pattern "NFe<key>*.xml".
                    string[] arquivosProtNFe = Directory.GetFileSystemEntries(pasta + @"\arquivos\assinado", "NFe" + chNFe + "*.xml");
                    if (arquivosProtNFe.Length == 0)
                        retorno = "Arquivo de NF-e não localizado.";
                    else
                    {
                        string arqPathProtNFe = string.Empty;
                        // When several files match, the last entry in the returned array is used.
                        foreach (string arq in arquivosProtNFe)
                            arqPathProtNFe = arq;

                        if (File.Exists(pasta + @"\retornos\" + chNFe + "-sit.xml"))
                        {
                            XmlDocument xmlProt = new XmlDocument();
                            xmlProt.Load(pasta + @"\retornos\" + chNFe + "-sit.xml");

                            XmlNodeList xnlProt = xmlProt.DocumentElement.ChildNodes;
                            // Starts from the seventh child of the -sit.xml root and scans it and
                            // every later sibling. The last node whose inner XML contains
                            // "<chNFe>key</chNFe>" after index 0 becomes the protocol.
                            XmlNode protNFe = xnlProt.Item(6);
                            for (int r = 6; r < xnlProt.Count; r++)
                                if (xnlProt.Item(r).InnerXml.IndexOf("<chNFe>" + chNFe + "</chNFe>") > 0) protNFe = xnlProt.Item(r);

                            string dadosProtocolo = protNFe.InnerXml;
                            // The file is built only when the protocol's cStat is "100". Otherwise
                            // the reason is shown and its text is returned.
                            if (RetornaValorTag(protNFe.InnerXml, "cStat") != "100")
                                retorno += util.MostrarMensagem("Arquivo de Distribuição não autorizado.\r\n" + RetornaValorTag(protNFe.InnerXml, "xMotivo"), "Distribuição NF-e", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            else
                            {
                                pasta = pasta + @"\arquivos\procNFe\20" + chNFe.Substring(2, 4) + "\\";
                                if (!Directory.Exists(pasta)) System.IO.Directory.CreateDirectory(pasta);

                                StringBuilder protTxt = new StringBuilder();
                                protTxt.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                                protTxt.Append("<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + rkApp.GetValue("verProc") + "\">");

                                StreamReader sr = new StreamReader(arqPathProtNFe);
                                string conteudoNFe = sr.ReadToEnd();
                                // Removes a leading XML declaration by cutting after its "?>".
                                // This keeps nfeProc from holding a second declaration.
                                protTxt.Append(conteudoNFe.Substring(conteudoNFe.StartsWith("<?xml") ? conteudoNFe.IndexOf("?>") + 2 : 0).Trim());
                                sr.Close();

                                protTxt.Append("<protNFe versao=\"" + rkApp.GetValue("verProc") + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                                protTxt.Append(protNFe.InnerXml);
                                protTxt.Append("</protNFe>");

                                protTxt.Append("</nfeProc>");

                                StreamWriter sw = new StreamWriter(pasta + chNFe + "-procNFe.xml");
                                sw.Write(protTxt.ToString());
                                sw.Close();

                                retorno = pasta + chNFe + "-procNFe.xml";
                            }
                        }
                        else
                        {
                            retorno += util.MostrarMensagem("Arquivo referente a Situação Atual da NF-e não foi localizado.\r\n" + pasta + @"\retornos\" + chNFe + "-sit.xml", "Distribuição NF-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            // Clears the text collected from MostrarMensagem, so callers get an
                            // empty string for this case.
                            retorno = string.Empty;
                        }
                    }
                }
                // Only this path closes the key. Both branches above fall through to it.
                rkApp.Close();
                return retorno;
            }          
            return "Falha no processamento.";
        }

        public bool NFeFCI(string pathXML, string pathArquivo)
        {
            if (ValidaLicenca())
            {
                // Puts "x" in front of both paths before calling CarregaFCI.
                return CarregaFCI("x" + pathXML, "x" + pathArquivo);
            }
            return false;
        }

        /// <summary>
        /// Sends an HTML mail through the SMTP settings in HKCU\nfe\eMail. Recipients and
        /// attachments are separated by semicolons, and blank entries are skipped. The return is
        /// the accumulated MostrarMensagem text followed by "OK" on success, only error text on
        /// failure, or an empty string when ValidaLicenca fails.
        /// </summary>
        public string EnviaEmail(string emailDest, string assunto, string msg, string pathFile)
        {
            string retorno = string.Empty;
            if (ValidaLicenca())
            {
                RegistryKey keySmtp = Registry.CurrentUser.OpenSubKey(@"nfe\eMail");

                MailMessage objMail = new MailMessage();
                try
                {
                    // A missing registry key or value makes this throw. The catch below turns that
                    // into message text.
                    SmtpClient objSmtp = new SmtpClient(keySmtp.GetValue("ServidorSMTP").ToString());
                    objSmtp.EnableSsl = (keySmtp.GetValue("SSL").ToString() == "1");
                    objSmtp.Credentials = new System.Net.NetworkCredential(keySmtp.GetValue("eMail").ToString(), keySmtp.GetValue("Senha").ToString());
                    objSmtp.Port = Convert.ToInt32(keySmtp.GetValue("Porta").ToString());

                    objMail.Sender = new MailAddress(keySmtp.GetValue("eMail").ToString(), keySmtp.GetValue("NomeExibicao").ToString());
                    objMail.From = new MailAddress(keySmtp.GetValue("eMail").ToString(), keySmtp.GetValue("NomeExibicao").ToString());
                    
                    string[] iEmails = emailDest.Split(';');
                    for (int i = 0; i < iEmails.Length; i++)
                    {
                        if (iEmails[i].Trim() != string.Empty)
                            objMail.To.Add(iEmails[i].Trim());
                    }

                    // Asks for a read receipt sent to the sender's own address.
                    objMail.Headers.Add("Disposition-Notification-To", "<" + keySmtp.GetValue("eMail").ToString() + ">");
                    objMail.Subject = assunto;
                    objMail.Body = msg;
                    objMail.IsBodyHtml = true;
                    objMail.Priority = MailPriority.Normal; // desnecessario, já é o padrão

                    string[] iPath = (pathFile ?? string.Empty).Split(';');
                    for (int i = 0; i < iPath.Length; i++)
                        if (pathFile != "" && pathFile != null)
                            if (iPath[i] != string.Empty)
                            {
                                // A missing attachment is reported and skipped, and the mail is
                                // still sent without it.
                                if (!File.Exists(iPath[i]))
                                {
                                    retorno += util.MostrarMensagem("Anexo não encontrado!\r\n" + iPath[i]);
                                }
                                else
                                {
                                    Attachment item = new Attachment(iPath[i]);
                                    objMail.Attachments.Add(item);
                                }
                            }

                    objSmtp.Send(objMail);

                    retorno += "OK";
                }
                catch (Exception er)
                {
                    retorno += util.MostrarMensagem(er.Message + "\r\n" + er.InnerException);
                }
                finally
                {
                    if (keySmtp != null) keySmtp.Close();
                    // Disposing the attachments releases the open handles on the attached files,
                    // even when sending failed.
                    objMail.Attachments.Dispose();
                }
            }
            return retorno;
        }

        /// <summary>
        /// Always returns true, so every caller takes its licensed branch.
        /// </summary>
        public static bool ValidaLicenca() {
            return true;
        }


        public bool ValidaAssinaturaDigital(string path)
        {
            return util.ValidaAssinatura(path, 1);
        }

        /// <summary>
        /// Returns the trimmed text of the first element named tag, including one with attributes,
        /// or an empty string when there is no match. The lazy (.*?) stops at the first closing
        /// tag. Because "." does not match line breaks, content that spans lines is not found. The
        /// tag is placed into the pattern without escaping.
        /// </summary>
        private static string RetornaValorTag(string xml, string tag)
        {
            Regex reValor = new Regex("<" + tag + @"\b[^>]*>(.*?)</" + tag + ">");
            Match achaValor = reValor.Match(xml);
            return achaValor.Groups[1].Value.Trim();
        }
    }
}
