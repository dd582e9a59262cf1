/*
 * Builds XML requests for NF-e services, writes each to a file under the configured main path, and
 * passes that file's path to a matching util sender along with the certificate serial and service
 * URL read from configuration. These services are the correction letter, the recipient
 * manifestation, DF-e distribution, the destination query and the NF-e download. Every public
 * method first calls ValidaLicenca and returns a fixed failure text when it is false. The two
 * event methods go through more steps, in order: write the event, sign its infEvento with
 * AssinarArquivoXML, read the signed copy from the assinado folder, and wrap it in a one-event
 * envEvento batch before sending. Only the correction letter then reads the saved return and, when
 * a protocol is present, writes a procEventoNFe file.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using nfec;
using System.IO;
using System.Net.Security;

namespace nfec
{
    public partial class nfecsharp : Infecsharp
    {
        #region Carta de CCe

        /// <summary>
        /// Returns a status message built from the saved service return when one is received, or
        /// otherwise the signing, sending or error text. seq must be an integer string, because
        /// Convert.ToInt32 throws on any other text.
        /// </summary>
        public string GeraCCe(string chnfe, string seq, string tpEvento, string dhEvento, string xCorrecao)
        {
            if (ValidaLicenca())
            {
                StringBuilder sbCCe = new StringBuilder();
                // The cleaned key is the one used in the Id, in chNFe and in every file name
                // below, so they all match.
                chnfe = util.LimpaTexto(chnfe.Trim());
                sbCCe.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // The Id is "ID" followed by the event type, the key and seq padded to two digits.
                // For example, seq "3" gives the suffix "03", while "12" stays "12" and "123"
                // keeps all three digits.
                sbCCe.Append(@"<infEvento Id=""ID" + tpEvento + chnfe + string.Format("{0:D2}", Convert.ToInt32(seq)) + @""">");
                // The state setting is converted to its IBGE code here, whereas the manifestation
                // method takes cOrgao straight from configuration.
                sbCCe.Append("<cOrgao>" + util.CodUFIBGE(util.ParametroConfig("UnidadeFederada", "")) + "</cOrgao>");
                // tpAmb falls back to "2" when Ambiente is not configured.
                sbCCe.Append("<tpAmb>" + util.ParametroConfig("Ambiente", "2") + "</tpAmb>");
                sbCCe.Append("<CNPJ>" + util.LimpaTexto(util.ParametroConfig("CNPJ", string.Empty)) + "</CNPJ>");
                sbCCe.Append("<chNFe>" + chnfe + "</chNFe>");
                sbCCe.Append("<dhEvento>" + dhEvento + "</dhEvento>");
                sbCCe.Append("<tpEvento>" + tpEvento + "</tpEvento>");
                sbCCe.Append("<nSeqEvento>" + seq.Trim() + "</nSeqEvento>");
                sbCCe.Append("<verEvento>1.00</verEvento>");
                sbCCe.Append("<detEvento versao=\"1.00\">");
                sbCCe.Append("  <descEvento>Carta de Correcao</descEvento>");
                // Only the correction text is escaped: SecurityElement.Escape turns &, <, >,
                // quotes and apostrophes into entities so free text cannot break the XML. The
                // other values are inserted as given.
                sbCCe.Append("  <xCorrecao>" + System.Security.SecurityElement.Escape(xCorrecao.Trim()) + "</xCorrecao>");
                sbCCe.Append("  <xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>");
                sbCCe.Append("</detEvento>");
                sbCCe.Append("</infEvento>");
                sbCCe.Append("</evento>");
                // Paths are joined with backslashes, so the folder layout below must already exist
                // under this root, or StreamWriter throws.
                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                string arqini = pathPrincipal + @"\nfe\arquivos\CCe" + chnfe + ".xml";
                // StreamWriter replaces any earlier file for the same key, so a new letter for a
                // key overwrites the previous unsigned one.
                System.IO.StreamWriter wfile = new System.IO.StreamWriter(arqini);
                try { wfile.Write(sbCCe.ToString()); }
                finally { wfile.Close(); }
                // Signing works on the file on disk, which is why the event is written out before
                // this call.
                string ret = AssinarArquivoXML(arqini, "infEvento");
                // Signing reports back as text, and the code goes on only when that text contains
                // "sucesso" after its first character.
                if (ret.IndexOf("sucesso") > 0)
                {
                    // The code expects the signed copy in the assinado folder, named after the
                    // input file with a "-assinado" suffix.
                    string xmlAssinado = pathPrincipal + @"\nfe\arquivos\assinado\CCe" + chnfe + "-assinado.xml";
                    if (System.IO.File.Exists(xmlAssinado))
                    {
                        // Holds the signed event, which is used twice: inside the batch and later
                        // inside procEventoNFe.
                        StringBuilder xmlAssinado_conteudo = new StringBuilder();
                        string xmlRetorno = pathPrincipal + @"\nfe\arquivos\CCe\" + chnfe + "-CCe.xml";
                        wfile = new System.IO.StreamWriter(xmlRetorno);
                        System.IO.StreamReader entrada = new System.IO.StreamReader(xmlAssinado);
                        // Set to false when the batch file cannot be written, so nothing is sent
                        // in that case.
                        Boolean gravou = true;
                        try
                        {
                            // The signed event is wrapped in an envEvento batch whose idLote is
                            // always 999, and each batch carries just this one event.
                            wfile.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                            wfile.WriteLine("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                            wfile.WriteLine("<idLote>999</idLote>");
                            while (!entrada.EndOfStream)
                                xmlAssinado_conteudo.AppendLine(entrada.ReadLine());
                            wfile.WriteLine(xmlAssinado_conteudo.ToString());
                            wfile.WriteLine("</envEvento>");
                        }
                        catch (Exception ex)
                        {
                            // When writing fails, the warning's return value is appended to ret
                            // and sending is skipped.
                            ret += util.MostrarMensagem(@"Falha na tentativa de escrita do arquivo CC-e de lote.
Contate o administrador de sistemas.
" + xmlRetorno + "\r\n" + ex.Message, "CC-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            gravou = false;
                        }
                        finally
                        {
                            // Both streams are closed whether or not the write succeeded, which
                            // frees the files for the sender.
                            wfile.Close();
                            entrada.Close();
                        }
                        if (gravou)
                        {
                            util objNFe=new util();
                            // ret is replaced by the sender's result, and trace is enabled only
                            // when AtivaTrace is exactly "1".
                            ret=objNFe.CCeRecepcao(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NFeRecepcaoEvento", ""), xmlRetorno, util.ParametroConfig("AtivaTrace","0")=="1");
                            //Verifica se possui retorno do arquivo
                            if (ret != string.Empty)
                            {
                                // Builds the processed event: the signed event followed by a
                                // retEvento holding the service's answer.
                                StringBuilder procCCe = new StringBuilder();
                                procCCe.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                                procCCe.AppendLine(@"<procEventoNFe versao=""1.00"" xmlns=""http://www.portalfiscal.inf.br/nfe"">");
                                procCCe.AppendLine(xmlAssinado_conteudo.ToString().Trim());
                                procCCe.AppendLine(@"<retEvento versao=""1.00"">");
                                XmlDocument retXML = new XmlDocument();
                                // The answer is read from the fixed file ret-CCe.xml, not from
                                // ret, and Load throws if that file is missing.
                                retXML.Load(pathPrincipal + @"\nfe\retornos\ret-CCe.xml");
                                XmlNodeList infCCe = retXML.DocumentElement.ChildNodes;
                                // The seventh child node of the saved return is taken as the event
                                // result. A lot refused whole has none, and its own motive is
                                // given instead.
                                XmlNode nó = infCCe.Item(6) ?? retXML.DocumentElement;
                                // Only the inner XML of the chosen node goes inside retEvento.
                                procCCe.AppendLine(nó.InnerXml);
                                procCCe.AppendLine(@"</retEvento>");
                                procCCe.AppendLine(@"</procEventoNFe>");
                                string procCCeFilename = string.Empty;
                                //Verifica se o retorno foi de aceitação da Carta de correção
                                if (!string.IsNullOrEmpty(nfecsharp.RetornaValorTag(nó.InnerXml, "nProt")))
                                {
                                    // The folder name is "20" followed by key characters 2 to 5,
                                    // the year and month digits. For example, a key starting
                                    // "352403" gives the folder 202403. A key shorter than six
                                    // characters throws here.
                                    procCCeFilename = pathPrincipal + @"\nfe\arquivos\procNFe\20" + chnfe.Substring(2, 4) + @"\";
                                    if (!System.IO.Directory.Exists(procCCeFilename))
                                        System.IO.Directory.CreateDirectory(procCCeFilename);
                                    // The name is event type, key and "-procEventoNfe", so a later
                                    // accepted event of the same type for the same key overwrites
                                    // this file.
                                    procCCeFilename = procCCeFilename + @tpEvento + @"-" + chnfe + "-procEventoNfe" + ".xml";
                                    wfile = new System.IO.StreamWriter(procCCeFilename);
                                    wfile.WriteLine(procCCe.ToString());
                                    wfile.Close();
                                    // The namespace attribute is stripped from xMotivo first, so
                                    // that RetornaValorTag can find the plain tag.
                                    return "Envio concluído.\r\n" + "Motivo: " + nfecsharp.RetornaValorTag(nó.InnerXml.Replace(@"<xMotivo xmlns=""http://www.portalfiscal.inf.br/nfe"">", "<xMotivo>"), "xMotivo") + "\r\nProtocolo: " + nfecsharp.RetornaValorTag(nó.InnerXml, "nProt");
                                }
                                else
                                {
                                    // Without nProt the event was not accepted, so only the motive
                                    // is reported and no file is saved.
                                    return "Falha no Envio da Carta de Correção.\r\n" + "Motivo: " + nfecsharp.RetornaValorTag(nó.InnerXml.Replace(@"<xMotivo xmlns=""http://www.portalfiscal.inf.br/nfe"">", "<xMotivo>"), "xMotivo");
                                }
                            }
                        }
                    }
                    else
                        ret += util.MostrarMensagem("Arquivo XML Assinado não localizado.\r\n" + xmlAssinado, "CC-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                    ret += util.MostrarMensagem("Falha ao assinar XML.\r\nTente novamente.\r\n" + ret, "CC-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Reached when signing fails, when the signed file is missing, when the batch
                // could not be written, or when the sender returns empty text.
                return ret;
            }
            else
                return "Falha na geração.";
        }
        #endregion
        #region Manifestação de Destinatário
        /// <summary>
        /// Sends a recipient manifestation along the same path as the correction letter, but it
        /// returns the sender's result as is and does not read any saved return.
        /// </summary>
        public string GeraManifestacao(string chnfe, string seq, string tpEvento, string dhEvento, string xJust)
        {
            if (ValidaLicenca())
            {
                StringBuilder sbEvento = new StringBuilder();
                chnfe = util.LimpaTexto(chnfe.Trim());
                string xEvento = string.Empty;
                // Maps the four accepted event codes to their descriptions. Any other code leaves
                // descEvento empty, and the event is still built and sent.
                switch (tpEvento)
                {
                    case "210200":
                        xEvento = "Confirmacao da Operacao";
                        break;
                    case "210210":
                        xEvento = "Ciencia da Operacao";
                        break;
                    case "210220":
                        xEvento = "Desconhecimento da Operacao";
                        break;
                    case "210240":
                        xEvento = "Operacao nao Realizada";
                        break;
                }
                sbEvento.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sbEvento.Append(@"<infEvento Id=""ID" + tpEvento + chnfe + string.Format("{0:D2}", Convert.ToInt32(seq)) + @""">");
                // cOrgao is taken straight from configuration and defaults to "91".
                sbEvento.Append("<cOrgao>" + util.ParametroConfig("UnidadeFederadaCodigo", "91") + "</cOrgao>");
                sbEvento.Append("<tpAmb>" + util.ParametroConfig("Ambiente", "2") + "</tpAmb>");
                sbEvento.Append("<CNPJ>" + util.LimpaTexto(util.ParametroConfig("CNPJ", string.Empty)) + "</CNPJ>");
                sbEvento.Append("<chNFe>" + chnfe + "</chNFe>");
                sbEvento.Append("<dhEvento>" + dhEvento + "</dhEvento>");
                sbEvento.Append("<tpEvento>" + tpEvento + "</tpEvento>");
                sbEvento.Append("<nSeqEvento>" + seq.Trim() + "</nSeqEvento>");
                sbEvento.Append("<verEvento>1.00</verEvento>");
                sbEvento.Append("<detEvento versao=\"1.00\">");
                sbEvento.Append("  <descEvento>" + xEvento + "</descEvento>");
                // xJust is added only when it is not blank, and a null xJust throws here.
                if (xJust.Trim() != string.Empty)
                    sbEvento.Append("  <xJust>" + System.Security.SecurityElement.Escape(xJust.Trim()) + "</xJust>");
                sbEvento.Append("</detEvento>");
                sbEvento.Append("</infEvento>");
                sbEvento.Append("</evento>");
                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                // All four manifestation types share the ConfRecebto prefix, so different events
                // on the same key overwrite each other's files.
                string arqini = pathPrincipal + @"\nfe\arquivos\ConfRecebto" + chnfe + ".xml";
                System.IO.StreamWriter wfile = new System.IO.StreamWriter(arqini);
                try { wfile.Write(sbEvento.ToString()); }
                finally { wfile.Close(); }
                string ret = AssinarArquivoXML(arqini, "infEvento");
                if (ret.IndexOf("sucesso") > 0)
                {
                    string xmlAssinado = pathPrincipal + @"\nfe\arquivos\assinado\ConfRecebto" + chnfe + "-assinado.xml";
                    if (System.IO.File.Exists(xmlAssinado))
                    {
                        StringBuilder xmlAssinado_conteudo = new StringBuilder();
                        // Unlike the correction letter, the batch is written inside the assinado
                        // folder, in a ConfRecebto subfolder.
                        string xmlRetorno = pathPrincipal + @"\nfe\arquivos\assinado\ConfRecebto\" + chnfe + "-ConfRecebto.xml";
                        wfile = new System.IO.StreamWriter(xmlRetorno);
                        System.IO.StreamReader entrada = new System.IO.StreamReader(xmlAssinado);
                        Boolean gravou = true;
                        try
                        {
                            wfile.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                            wfile.WriteLine("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                            wfile.WriteLine("<idLote>999</idLote>");
                            while (!entrada.EndOfStream)
                                xmlAssinado_conteudo.AppendLine(entrada.ReadLine());
                            wfile.WriteLine(xmlAssinado_conteudo.ToString());
                            wfile.WriteLine("</envEvento>");
                        }
                        catch (Exception ex)
                        {
                            ret += util.MostrarMensagem(@"Falha na tentativa de escrita do arquivo de lote do evento Manifestação do Destinatário.
Contate o administrador de sistemas.
" + xmlRetorno + "\r\n" + ex.Message, "Manifestação do Destinatário", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            gravou = false;
                        }
                        finally
                        {
                            wfile.Close();
                            entrada.Close();
                        }
                        if (gravou)
                        {
                            util objNFe = new util();
                            // The send result becomes the method's return value, with no parsing.
                            ret = objNFe.ManifestacaoRecepcao(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NFeManifestacao", ""), xmlRetorno, util.ParametroConfig("AtivaTrace", "0") == "1");
                        }
                    }
                    else
                        ret += util.MostrarMensagem("Arquivo XML Assinado não localizado.\r\n" + xmlAssinado, "Manifestação do Destinatário", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                    ret += util.MostrarMensagem("Falha ao assinar XML.\r\nTente novamente.\r\n" + ret, "Manifestação do Destinatário", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return ret;
            }
            else
                return "Falha na geração.";
        }
        #endregion
        #region Nota de Consulta NFE
        /// <summary>
        /// Asks the distribution service for documents, either by one given NSU or from a last NSU
        /// onward, and returns the sender's result. It returns empty text if the request file is
        /// not found after writing.
        /// </summary>
        public string DistribuicaoDFe(string NSU, string CNPJ, string cUFAutor, bool ultNSU)
        {
            if (ValidaLicenca())
            {

                // NSU is left-padded with zeros to 15 digits, so "123" becomes twelve zeros
                // followed by "123". Longer values are kept unchanged.
                if (NSU.Length < 15)
                {
                    for (int i = NSU.Length; i < 15; i++)
                    {
                        NSU = "0" + NSU;
                    }
                }
                StringBuilder sbPedido = new StringBuilder();
                sbPedido.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sbPedido.Append("<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">");
                sbPedido.Append("<tpAmb>" + util.ParametroConfig("ambiente", "") + "</tpAmb>");
                sbPedido.Append("<cUFAutor>" + cUFAutor + "</cUFAutor>");
                // Values under 12 characters are sent as a CPF and longer ones as a CNPJ. The
                // value is used as given, with no cleaning.
                if (CNPJ.Length < 12)
                {
                    sbPedido.Append("<CPF>" + CNPJ + "</CPF>");
                }
                else
                    sbPedido.Append("<CNPJ>" + CNPJ + "</CNPJ>");
                // When ultNSU is false, the request asks for the single document with this NSU.
                // When it is true, it asks for what follows this last NSU.
                if (!ultNSU)
                {
                    sbPedido.Append("<consNSU>");
                    sbPedido.Append("<NSU>" + NSU + "</NSU>");
                    sbPedido.Append("</consNSU>");
                }
                else
                {
                    sbPedido.Append("<distNSU>");
                    sbPedido.Append("<ultNSU>" + NSU + "</ultNSU>");
                    sbPedido.Append("</distNSU>");
                }
                sbPedido.Append("</distDFeInt>");
                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                // The request file has a fixed name, so each call overwrites the previous request.
                string arqini = pathPrincipal + @"\nfe\arquivos\DistribuicaoDFe.xml";
                System.IO.StreamWriter wfile = new System.IO.StreamWriter(arqini);
                try { wfile.Write(sbPedido.ToString()); }
                finally { wfile.Close(); }

                string ret = string.Empty;

                if (System.IO.File.Exists(arqini))
                {
                    util objNFe = new util();
                    ret = objNFe.NFEDistribuicaoDFe(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NFeDistribuicaoDFe", ""), arqini, util.ParametroConfig("AtivaTrace", "0") == "1");
                }
                return ret;
            }
            else
                return "Falha na consulta.";
        }
        /// <summary>
        /// Sends a destination query for the configured CNPJ and returns the sender's result, or
        /// empty text if the request file is not found. The three parameters are inserted without
        /// checks.
        /// </summary>
        public string ConsultaDest(string indNFe, string indEmi, string ultNSU)
        {
            if (ValidaLicenca())
            {

                StringBuilder sbPedido = new StringBuilder();
                sbPedido.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sbPedido.Append("<consNFeDest versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sbPedido.Append("<tpAmb>" + util.ParametroConfig("ambiente", "") + "</tpAmb>");
                sbPedido.Append("<xServ>CONSULTAR NFE DEST</xServ>");
                // Unlike the event methods, this CNPJ is taken from configuration without
                // LimpaTexto.
                sbPedido.Append("<CNPJ>" + util.ParametroConfig("CNPJ", "") + "</CNPJ>");
                sbPedido.Append("<indNFe>" + indNFe + "</indNFe>");
                sbPedido.Append("<indEmi>" + indEmi + "</indEmi>");
                sbPedido.Append("<ultNSU>" + ultNSU + "</ultNSU>");
                sbPedido.Append("</consNFeDest>");
                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                // The fixed file name means each query replaces the last request file.
                string arqini = pathPrincipal + @"\nfe\arquivos\ConsultaDest.xml";
                System.IO.StreamWriter wfile = new System.IO.StreamWriter(arqini);
                try { wfile.Write(sbPedido.ToString()); }
                finally { wfile.Close(); }

                string ret = string.Empty;
                if (System.IO.File.Exists(arqini))
                {
                    util objNFe = new util();
                    ret = objNFe.NFeConsultaDest(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NfeConsultaDest", ""), arqini, util.ParametroConfig("AtivaTrace", "0") == "1");
                }
                return ret;
            }
            else
                return "Falha na consulta.";
        }
        #endregion
        #region Download de NF-e
        /// <summary>
        /// Returns the path of the saved NF-e on success, the cStat of the first retNFe on a
        /// service error, and "Falha no download." otherwise.
        /// </summary>
        public string DonwloadNFe(string chNFe, string pathNFe)
        {
            if (ValidaLicenca())
            {
                StringBuilder sbPedido = new StringBuilder();
                chNFe = util.LimpaTexto(chNFe.Trim());
                sbPedido.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                sbPedido.Append(@"<downloadNFe versao=""1.00"" xmlns=""http://www.portalfiscal.inf.br/nfe"">");
                sbPedido.Append("<tpAmb>" + util.ParametroConfig("ambiente", "") + "</tpAmb>");
                sbPedido.Append("<xServ>DOWNLOAD NFE</xServ>");
                sbPedido.Append("<CNPJ>" + util.ParametroConfig("CNPJ", "") + "</CNPJ>");
                sbPedido.Append("<chNFe>" + chNFe + "</chNFe>");
                sbPedido.Append("</downloadNFe>");
                string pathPrincipal = util.ParametroConfig("PathPrincipal", Application.StartupPath);
                string arqini = pathPrincipal + @"\nfe\arquivos\DownloadNFe" + chNFe + ".xml";
                string localNFe = string.Empty;
                // An empty pathNFe selects the default DownloadNFe folder; otherwise pathNFe is
                // used as the full target file path.
                if (pathNFe == string.Empty)
                {
                    localNFe = pathPrincipal + @"\nfe\arquivos\DownloadNFe\" + chNFe + ".xml";
                }
                else
                {
                    localNFe = pathNFe;
                }
                System.IO.StreamWriter wfile = new System.IO.StreamWriter(arqini);
                try { wfile.Write(sbPedido.ToString()); }
                finally { wfile.Close(); }

                string ret = string.Empty;

                if (System.IO.File.Exists(arqini))
                {
                    util objNFe = new util();
                    // The sender's result is treated as the path of the return file, which is
                    // loaded next.
                    ret = objNFe.NFeDownloadNF(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NfeDownloadNF", ""), arqini, util.ParametroConfig("AtivaTrace", "0") == "1");
                    //Verificando se foi gravado algo no retorno
                    XmlDocument doc = new XmlDocument();
                    doc.Load(ret);
                    // Success requires both "processado" and "disponibilizado" to appear in the
                    // return XML after its first character.
                    if (doc.InnerXml.IndexOf("processado") > 0)
                    {
                        if (doc.InnerXml.IndexOf("disponibilizado") > 0)
                        {
                            if (System.IO.File.Exists(localNFe))
                                System.IO.File.Delete(localNFe);
                            // The whole return file is moved to the target path, replacing any
                            // file already there, and that path is returned.
                            System.IO.File.Move(ret, localNFe);
                            return localNFe;
                        }
                    }
                    //Neste ponto deverá ter erro no processamento
                    if (doc.GetElementsByTagName("retNFe").Count > 0)
                        return nfecsharp.RetornaValorTag(doc.GetElementsByTagName("retNFe")[0].InnerXml, "cStat");
                }
                else
                    ret += util.MostrarMensagem("Arquivo XML não localizado.\r\n" + arqini, "Download NF-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // Reached when the licence check fails, when the request file is missing, or when the
            // return holds neither success words nor retNFe.
            return "Falha no download.";
        }
        #endregion
    }
}
