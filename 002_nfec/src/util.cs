/*
 * Collects the helpers behind the NF-e client: text and number formatting, configuration reads
 * with defaults, a certificate expiry warning, XML signing and schema validation, and one wrapper
 * per web service. Each wrapper builds or loads the request XmlDocument and fills that service's
 * nfeCabecMsg header with cUF and the root's versao attribute. It then hands the bound service
 * method to Enviar, which sets the URL, proxy and client certificate, makes the call, saves the
 * answer under nfe\retornos and returns it as a document. Resumo, Lote or OuterXml turn that
 * document into the string the caller receives, and every path hangs off the PathPrincipal
 * setting, falling back to the startup folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Web.Services.Protocols;
using BACKUP_ARQUIVOS_DALSAFEN;
using nfec.nfestatusservico;
using nfec.recepcaolotenfe;
using nfec.retrecepcaolotenfe;
using nfec.autorizacaonfe;
using nfec.retautorizacaonfe;
using nfec.consSitNFe;
using nfec.inutilizanfe;
using nfec.cancelamentonfe;
using nfec.recepcaoevento;
using nfec.consultacadastro;
using nfec.distribuicaodfe;
using nfec.consultanfedest;
using nfec.downloadnfe;

namespace nfec
{
    /// <summary>
    /// Holds no instance fields, so the instance methods keep no state between calls and any new
    /// util works the same as another.
    /// </summary>
    public class util
    {
        /// <summary>
        /// Default namespace given to every request built by Pedido, and stripped from or added
        /// back to the messages written by ValidarXML.
        /// </summary>
        private const string NS = "http://www.portalfiscal.inf.br/nfe";

        #region Texto e parâmetros

        /// <summary>
        /// Shows the message and returns its text, so callers can append it to their result.
        /// </summary>
        public static string MostrarMensagem(string msg, string titulo = "NF-e", MessageBoxButtons botoes = MessageBoxButtons.OK, MessageBoxIcon icone = MessageBoxIcon.Information)
        {
            // The dialog blocks until the user closes it, so the text is returned only after that.
            MessageBox.Show(msg, titulo, botoes, icone);
            return msg;
        }

        /// <summary>
        /// Keeps letters without accents, digits and spaces.
        /// </summary>
        public static string LimpaTexto(string texto)
        {
            // FormD splits an accented letter into the base letter plus a combining mark, and the
            // mark is dropped because it is neither letter nor digit. For example, "São Paulo-SP"
            // gives "Sao PauloSP", since the hyphen is dropped as well.
            StringBuilder limpo = new StringBuilder();
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
                if (char.IsLetterOrDigit(c) || c == ' ')
                    limpo.Append(c);
            return limpo.ToString();
        }

        public static string CortaTexto(string texto, int tamanho)
        {
            // Keeps the first tamanho characters, so "ABCDEF" with 4 gives "ABCD". A negative
            // tamanho makes Substring throw, and a null texto throws on Length.
            return texto.Length > tamanho ? texto.Substring(0, tamanho) : texto;
        }

        public static string CortaTextoEsquerda(string texto, int tamanho)
        {
            // Keeps the last tamanho characters, so "ABCDEF" with 4 gives "CDEF". A text no longer
            // than tamanho comes back unchanged.
            return texto.Length > tamanho ? texto.Substring(texto.Length - tamanho) : texto;
        }

        /// <summary>
        /// Reads the value in the current culture and writes it with '.' and the given decimals.
        /// </summary>
        public static string FormataValor(string valor, int casas)
        {
            // Parsing follows the current culture but output is invariant, so "1234,5" under a
            // comma-decimal culture with casas 2 gives "1234.50". A null valor converts to 0, and
            // text that does not parse throws FormatException.
            return Convert.ToDouble(valor).ToString("F" + casas, CultureInfo.InvariantCulture);
        }

        public static int CodUFIBGE(string uf)
        {
            // Trim and ToUpper let " sp" match "SP". Any unknown abbreviation, including an empty
            // one, returns 0, which callers send as the cUF text "0".
            switch (uf.Trim().ToUpper())
            {
                case "RO": return 11;
                case "AC": return 12;
                case "AM": return 13;
                case "RR": return 14;
                case "PA": return 15;
                case "AP": return 16;
                case "TO": return 17;
                case "MA": return 21;
                case "PI": return 22;
                case "CE": return 23;
                case "RN": return 24;
                case "PB": return 25;
                case "PE": return 26;
                case "AL": return 27;
                case "SE": return 28;
                case "BA": return 29;
                case "MG": return 31;
                case "ES": return 32;
                case "RJ": return 33;
                case "SP": return 35;
                case "PR": return 41;
                case "SC": return 42;
                case "RS": return 43;
                case "MS": return 50;
                case "MT": return 51;
                case "GO": return 52;
                case "DF": return 53;
                default: return 0;
            }
        }

        public static string ParametroConfig(string nome, string padrao)
        {
            // An empty value counts as not configured, so an empty setting can never override
            // padrao.
            string valor = RegistroWindows.LerValorDaChave("nfe", nome);
            return valor == string.Empty ? padrao : valor;
        }

        /// <summary>
        /// Warns when the configured certificate expires within AvisoExpiraCertificado days.
        /// </summary>
        public static void Autentica()
        {
            // "xxx" is the default that marks an absent serial number. A missing, non-numeric,
            // zero or negative AvisoExpiraCertificado disables the check entirely.
            int dias;
            string serie = ParametroConfig("NoSerieCertificado", "xxx");
            if (!int.TryParse(ParametroConfig("AvisoExpiraCertificado", "0"), out dias) || dias <= 0 || serie == "xxx")
                return;

            X509Certificate2 cert;
            try
            {
                // The lookup receives the serial without spaces and in upper case. Any exception
                // from it ends the check silently instead of reaching the user.
                cert = new Certificado().BuscaNroSerie(serie.Replace(" ", "").ToUpper(), false, false);
            }
            catch
            {
                return;
            }
            // With dias 30, a certificate whose NotAfter falls on or before now plus 30 days
            // triggers the warning. A certificate that has already expired also meets the
            // condition.
            if (cert.NotAfter <= DateTime.Now.AddDays(dias))
                MostrarMensagem("O certificado digital " + cert.Subject + " expira em " + cert.NotAfter.ToString("dd/MM/yyyy") + ".", "Certificado digital", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        #endregion

        #region Certificado e XML

        public string NfeDataCert(string serie)
        {
            // Returns NotAfter in the current culture's default date and time format, not in a
            // fixed pattern.
            return new Certificado().BuscaNroSerie(serie, false, false).NotAfter.ToString();
        }

        /// <summary>
        /// Signs the element named tagURI and writes the result on one line to the assinado folder.
        /// </summary>
        public string AssinarXML(string caminho, string serie, string tagURI)
        {
            X509Certificate2 cert = new Certificado().BuscaNroSerie(serie, false, false);
            XmlDocument doc = new XmlDocument();
            doc.Load(caminho);
            // Only the first element with that tag is signed. Its Id attribute becomes the
            // reference URI, so it must exist for the reference to resolve.
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tagURI)[0];

            SignedXml assinatura = new SignedXml(doc);
            assinatura.SigningKey = cert.PrivateKey;
            // SignatureMethod and DigestMethod are set explicitly as URIs. Together with the
            // enveloped and C14N transforms, they fix the algorithms written into SignedInfo.
            assinatura.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            Reference referencia = new Reference("#" + elemento.GetAttribute("Id"));
            referencia.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            KeyInfo chave = new KeyInfo();
            // Embedding the X509 data in KeyInfo is what lets ValidaAssinatura check the signature
            // later without being given a key.
            chave.AddClause(new KeyInfoX509Data(cert));
            assinatura.KeyInfo = chave;
            assinatura.ComputeSignature();
            // The Signature element is imported into doc and placed right after the signed
            // element, as its sibling under the same parent.
            elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);

            // For "lote1.xml" this gives PathPrincipal\nfe\arquivos\assinado\lote1-assinado.xml.
            // The folder must already exist, and an existing file of that name is overwritten.
            string assinado = ParametroConfig("PathPrincipal", Application.StartupPath) + "\\nfe\\arquivos\\assinado\\" + Path.GetFileNameWithoutExtension(caminho) + "-assinado.xml";
            File.WriteAllText(assinado, doc.OuterXml);
            return "Arquivo assinado com sucesso.\r\n" + assinado;
        }

        /// <summary>
        /// Checks the signature number "indice" (from 1) of the file against its own certificate.
        /// </summary>
        public static bool ValidaAssinatura(string caminho, int indice)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is preserved on load because the digest covers the exact canonical text,
            // and dropping whitespace would change it.
            doc.PreserveWhitespace = true;
            doc.Load(caminho);
            SignedXml assinatura = new SignedXml(doc);
            // indice counts from 1 across Signature elements in the xmldsig namespace, so 1 picks
            // the first one. An index past the last element yields null, and LoadXml then throws.
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[indice - 1]);
            // With no argument, CheckSignature uses the key from the Signature's own KeyInfo, so
            // it proves integrity against the embedded certificate only.
            return assinatura.CheckSignature();
        }

        /// <summary>
        /// Writes each schema error as one line of retValidacao.txt, ending with the element's name.
        /// </summary>
        public bool ValidarXML(string caminhoXML, string caminhoXSD)
        {
            StringBuilder erros = new StringBuilder();
            XmlReaderSettings config = new XmlReaderSettings();
            config.ValidationType = ValidationType.Schema;
            // A null target namespace takes the namespace declared in the XSD file itself.
            config.Schemas.Add(null, caminhoXSD);
            XmlReader leitor = null;
            string elemento = string.Empty;
            // Because a handler is attached, schema errors are collected here rather than thrown.
            // Malformed XML still throws an XmlException out of Read.
            config.ValidationEventHandler += delegate(object sender, ValidationEventArgs e)
            {
                // On an attribute or text node the reader's LocalName is not the element's name,
                // so the name last recorded in elemento by the read loop is used instead. leitor
                // is never null here because the handler only runs during Read.
                string nome = leitor.NodeType == XmlNodeType.Element || leitor.NodeType == XmlNodeType.EndElement ? leitor.LocalName : elemento;
                erros.AppendLine("Linha " + e.Exception.LineNumber + ": " + e.Message.Replace(NS + ":", string.Empty).Replace("'", "\"") + " Elemento: '" + NS + ":" + nome + "'");
            };
            // The loop does nothing but drive validation and record the last opened element name
            // for the handler.
            using (leitor = XmlReader.Create(caminhoXML, config))
                while (leitor.Read())
                    if (leitor.NodeType == XmlNodeType.Element)
                        elemento = leitor.LocalName;

            // On success retValidacao.txt is not touched, so a file left by an earlier failure
            // remains.
            if (erros.Length == 0)
                return true;
            File.WriteAllText(ParametroConfig("PathPrincipal", Application.StartupPath) + "\\nfe\\retornos\\retValidacao.txt", erros.ToString());
            return false;
        }

        #endregion

        #region Web services

        public string NfeStatusServico(string cUF, string ambiente, string serie, string url, bool trace)
        {
            // cUF here comes from the argument, while most other wrappers take it from the
            // UnidadeFederada setting through UF(). ambiente and cUF are concatenated without
            // escaping, so a value containing '<' or '&' makes LoadXml throw.
            XmlDocument dados = Pedido("consStatServ", ParametroConfig("VerProc", "3.10"), "<tpAmb>" + ambiente + "</tpAmb><cUF>" + cUF + "</cUF><xServ>STATUS</xServ>");
            NfeStatusServico2 ws = new NfeStatusServico2();
            ws.nfeCabecMsgValue = new nfestatusservico.nfeCabecMsg { cUF = cUF, versaoDados = Versao(dados) };
            // Summarises from the root element and appends nProt only when the answer has one.
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeStatusServicoNF2, cUF + "-sta.xml"), null, "nProt");
        }

        public string NfeRecepcao(string serie, string url, string caminhoLote, bool trace)
        {
            XmlDocument dados = Carrega(caminhoLote);
            NfeRecepcao2 ws = new NfeRecepcao2();
            ws.nfeCabecMsgValue = new recepcaolotenfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            // The answer is saved as "ret-" plus the cleaned lot file name. Lote then moves the
            // lot file if a receipt number came back.
            return Lote(Enviar(ws, url, serie, trace, dados, ws.nfeRecepcaoLote2, "ret-" + Nome(caminhoLote)), caminhoLote);
        }

        public string NfeAutorizacao(string serie, string url, string caminhoLote, bool trace)
        {
            XmlDocument dados = Carrega(caminhoLote);
            NfeAutorizacao ws = new NfeAutorizacao();
            ws.nfeCabecMsgValue = new autorizacaonfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Lote(Enviar(ws, url, serie, trace, dados, ws.nfeAutorizacaoLote, "ret-" + Nome(caminhoLote)), caminhoLote);
        }

        public string NfeRetRecepcao(string ambiente, string serie, string url, string nRec, bool trace)
        {
            XmlDocument dados = Pedido("consReciNFe", ParametroConfig("VerProc", "3.10"), "<tpAmb>" + ambiente + "</tpAmb><nRec>" + nRec + "</nRec>");
            NfeRetRecepcao2 ws = new NfeRetRecepcao2();
            ws.nfeCabecMsgValue = new retrecepcaolotenfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            // Using infProt as the target makes cStat and xMotivo come from the first protocol
            // when the answer contains one, and from the root otherwise.
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeRetRecepcao2, nRec + "-pro-rec.xml"), "infProt", "nProt");
        }

        public string NfeRetAutorizacao(string ambiente, string serie, string url, string nRec, bool trace)
        {
            XmlDocument dados = Pedido("consReciNFe", ParametroConfig("VerProc", "3.10"), "<tpAmb>" + ambiente + "</tpAmb><nRec>" + nRec + "</nRec>");
            NfeRetAutorizacao ws = new NfeRetAutorizacao();
            ws.nfeCabecMsgValue = new retautorizacaonfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeRetAutorizacaoLote, nRec + "-pro-rec.xml"), "infProt", "nProt");
        }

        public string NfeConsulta(string ambiente, string serie, string url, string chNFe, bool trace)
        {
            XmlDocument dados = Pedido("consSitNFe", ParametroConfig("VerProc", "3.10"), "<tpAmb>" + ambiente + "</tpAmb><xServ>CONSULTAR</xServ><chNFe>" + chNFe + "</chNFe>");
            NfeConsulta2 ws = new NfeConsulta2();
            ws.nfeCabecMsgValue = new consSitNFe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeConsultaNF2, chNFe + "-sit.xml"), null, "nProt");
        }

        public string NfeInutilizacao(string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            NfeInutilizacao2 ws = new NfeInutilizacao2();
            ws.nfeCabecMsgValue = new inutilizanfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeInutilizacaoNF2, "ret-" + Nome(caminho)), null, "nProt");
        }

        public string NfeCancelamento(string ambiente, string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            NfeCancelamento2 ws = new NfeCancelamento2();
            ws.nfeCabecMsgValue = new cancelamentonfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Resumo(Enviar(ws, url, serie, trace, dados, ws.nfeCancelamentoNF2, "ret-" + Nome(caminho)), null, "nProt");
        }

        /// <summary>
        /// Returns the answer's XML text; the callers read the saved ret file themselves.
        /// </summary>
        public string CCeRecepcao(string serie, string url, string caminho, bool trace)
        {
            // Returns the whole answer, whereas ManifestacaoRecepcao returns only the infEvento
            // summary of the same call.
            return Evento(serie, url, caminho, trace).OuterXml;
        }

        public string ManifestacaoRecepcao(string serie, string url, string caminho, bool trace)
        {
            return Resumo(Evento(serie, url, caminho, trace), "infEvento", "nProt");
        }

        public string NfeCadastro(string UF, string CNPJ, string serie, bool trace)
        {
            // This request has a fixed version of "2.00" instead of the VerProc setting, and its
            // cUF is derived from the UF argument.
            XmlDocument dados = Pedido("ConsCad", "2.00", "<infCons><xServ>CONS-CAD</xServ><UF>" + UF + "</UF><CNPJ>" + CNPJ + "</CNPJ></infCons>");
            CadConsultaCadastro2 ws = new CadConsultaCadastro2();
            ws.nfeCabecMsgValue = new consultacadastro.nfeCabecMsg { cUF = CodUFIBGE(UF).ToString(), versaoDados = Versao(dados) };
            // The URL comes from the NfeConsultaCadastro setting, not from a parameter. An unset
            // value leaves the URL empty.
            return Enviar(ws, ParametroConfig("NfeConsultaCadastro", ""), serie, trace, dados, ws.consultaCadastro2, CNPJ + "-cad.xml").OuterXml;
        }

        public string NFEDistribuicaoDFe(string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            NFeDistribuicaoDFe ws = new NFeDistribuicaoDFe();
            ws.nfeCabecMsgValue = new distribuicaodfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Enviar(ws, url, serie, trace, dados, ws.nfeDistDFeInteresse, "ret-" + Nome(caminho)).OuterXml;
        }

        public string NFeConsultaDest(string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            NfeConsultaDest ws = new NfeConsultaDest();
            ws.nfeCabecMsgValue = new consultanfedest.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Enviar(ws, url, serie, trace, dados, ws.nfeConsultaNFDest, "ret-" + Nome(caminho)).OuterXml;
        }

        /// <summary>
        /// Returns the path of the saved answer, which the caller moves to its place.
        /// </summary>
        public string NFeDownloadNF(string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            NfeDownloadNF ws = new NfeDownloadNF();
            ws.nfeCabecMsgValue = new downloadnfe.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            // The returned document is discarded, and only the saved file's path is returned.
            Enviar(ws, url, serie, trace, dados, ws.nfeDownloadNF, "ret-" + Nome(caminho));
            return Retornos() + "ret-" + Nome(caminho);
        }

        /// <summary>
        /// Shared by CCeRecepcao and ManifestacaoRecepcao, which differ only in how they present
        /// the answer.
        /// </summary>
        private XmlDocument Evento(string serie, string url, string caminho, bool trace)
        {
            XmlDocument dados = Carrega(caminho);
            RecepcaoEvento ws = new RecepcaoEvento();
            ws.nfeCabecMsgValue = new recepcaoevento.nfeCabecMsg { cUF = UF(), versaoDados = Versao(dados) };
            return Enviar(ws, url, serie, trace, dados, ws.nfeRecepcaoEvento, "ret-" + Nome(caminho));
        }

        /// <summary>
        /// Sends the request with the certificate and proxy settings, shows it when tracing and
        /// saves the answer under retornos.
        /// </summary>
        private XmlDocument Enviar(SoapHttpClientProtocol ws, string url, string serie, bool trace, XmlDocument dados, Func<XmlNode, XmlNode> operacao, string arquivoRetorno)
        {
            // URL, proxy and certificate must all be set before operacao runs, because operacao is
            // a method bound to this same ws instance.
            ws.Url = url;
            string usuario = RegistroWindows.LerValorDaChave("nfe\\proxy", "Usuario");
            string senha = RegistroWindows.LerValorDaChave("nfe\\proxy", "Senha");
            string host = RegistroWindows.LerValorDaChave("nfe\\proxy", "Host");
            // A proxy is used only when host, user and password are all non-empty, and the port is
            // read separately. The password is masked in the trace dialog.
            if (host != string.Empty && usuario != string.Empty && senha != string.Empty)
            {
                string uri = "http://" + host + ":" + RegistroWindows.LerValorDaChave("nfe\\proxy", "Porta");
                if (trace)
                    MessageBox.Show("uri: " + uri + "\r\nUsuario: " + usuario + "\r\nSenha: ********", "Proxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                WebProxy proxy = new WebProxy(new Uri(uri));
                proxy.Credentials = new NetworkCredential(usuario, senha);
                ws.Proxy = proxy;
            }
            // The client certificate is looked up by the serial number on every call.
            ws.ClientCertificates.Add(new Certificado().BuscaNroSerie(serie, false, trace));

            if (trace)
                MessageBox.Show(dados.DocumentElement.OuterXml, "Envio de Msg - " + ws.GetType().Name);
            // The document root, not the document itself, is passed as the SOAP body element.
            XmlNode resultado = operacao(dados.DocumentElement);
            ws.Dispose();
            // Some services return the answer XML as escaped text inside the node. In that case
            // InnerText holds the XML, and otherwise the node itself is the answer.
            string xmlResp = resultado.FirstChild is XmlText ? resultado.InnerText : resultado.OuterXml;
            if (trace)
                MessageBox.Show(xmlResp, "Retorno de Msg - " + ws.GetType().Name);

            XmlDocument retorno = new XmlDocument();
            // If the answer text is not well-formed XML, LoadXml throws before anything is saved.
            retorno.LoadXml(xmlResp);
            // The file is written as "<?xml ... UTF-8?>" followed by the document's OuterXml, and
            // an existing file of the same name is overwritten.
            File.WriteAllText(Retornos() + arquivoRetorno, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + retorno.OuterXml);
            return retorno;
        }

        /// <summary>
        /// "cStat-xMotivo#numero", read from the first element named tagAlvo, or from the root.
        /// </summary>
        private static string Resumo(XmlDocument retorno, string tagAlvo, string tagNumero)
        {
            XmlElement alvo = retorno.DocumentElement;
            // When tagAlvo is null or missing from the answer, the root element is searched.
            // Searching covers every depth, so the first matching descendant wins.
            if (tagAlvo != null && retorno.GetElementsByTagName(tagAlvo).Count > 0)
                alvo = (XmlElement)retorno.GetElementsByTagName(tagAlvo)[0];
            string numero = Valor(alvo, tagNumero);
            // With cStat 104, xMotivo "X" and number 999 this gives "104-X#999". With no number it
            // gives "104-X", and missing tags leave empty parts, such as "-".
            return Valor(alvo, "cStat") + "-" + Valor(alvo, "xMotivo") + (numero == string.Empty ? string.Empty : "#" + numero);
        }

        /// <summary>
        /// A received lot moves to lotes\transmitidos with its receipt number in the name.
        /// </summary>
        private string Lote(XmlDocument retorno, string caminhoLote)
        {
            string resumo = Resumo(retorno, null, "nRec");
            // A non-empty nRec is the only condition for moving the lot, so a rejected lot stays
            // where it is.
            string nRec = Valor(retorno.DocumentElement, "nRec");
            if (nRec != string.Empty)
                File.Move(caminhoLote, ParametroConfig("PathPrincipal", Application.StartupPath) + "\\nfe\\lotes\\transmitidos\\" + Path.GetFileName(caminhoLote).Substring(0, 20) + "-nRec" + nRec + ".xml");
            return resumo;
        }

        private static string Valor(XmlElement elemento, string tag)
        {
            XmlNodeList nos = elemento.GetElementsByTagName(tag);
            // The first match at any depth is used, matched by qualified name. A missing tag gives
            // an empty string rather than null.
            return nos.Count > 0 ? nos[0].InnerText : string.Empty;
        }

        private static XmlDocument Pedido(string raiz, string versao, string conteudo)
        {
            XmlDocument doc = new XmlDocument();
            // For raiz "consReciNFe" this gives <consReciNFe versao="..."
            // xmlns="...nfe">content</consReciNFe>. The content is inserted as raw markup, so it
            // must already be well-formed.
            doc.LoadXml("<" + raiz + " versao=\"" + versao + "\" xmlns=\"" + NS + "\">" + conteudo + "</" + raiz + ">");
            return doc;
        }

        private static XmlDocument Carrega(string caminho)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(caminho);
            return doc;
        }

        private static string Versao(XmlDocument dados)
        {
            // If the root has no versao attribute, GetAttribute returns an empty string, and that
            // empty value is sent in the header.
            return dados.DocumentElement.GetAttribute("versao");
        }

        private static string UF()
        {
            // An unset or unknown UnidadeFederada becomes "0".
            return CodUFIBGE(ParametroConfig("UnidadeFederada", "")).ToString();
        }

        private static string Retornos()
        {
            return ParametroConfig("PathPrincipal", Application.StartupPath) + "\\nfe\\retornos\\";
        }

        /// <summary>
        /// The request file's name less a leading access key and less "-assinado".
        /// </summary>
        private static string Nome(string caminho)
        {
            // A leading run of exactly 44 digits plus a hyphen is removed, as is every
            // "-assinado". For example, a 44-digit key followed by "-lote-assinado.xml" gives
            // "lote.xml".
            return Regex.Replace(Path.GetFileName(caminho), "^[0-9]{44}-", string.Empty).Replace("-assinado", string.Empty);
        }

        #endregion
    }
}
