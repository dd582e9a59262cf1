/*
 * Exposes entry points for electronic invoice (NF-e) work: schema validation with a readable error
 * report, building an enviNFe batch from NF-e files, building and sending a DPEC file, building
 * and signing a number-voiding request, and passing status, lookup, authorization and receipt
 * queries to util. Most methods first call ValidaLicenca and return a fixed failure text when it
 * fails. Settings come from the current user's "nfe" registry key or from util.ParametroConfig,
 * and file paths are PathPrincipal, or Application.StartupPath when that is empty, plus fixed nfe
 * subfolders. Each method returns a string: the result, or on exception a text that includes what
 * util.MostrarMensagem returns. GeraDPEC reads an enviNFe batch such as the one GerarLote writes,
 * and RecepcaoDPEC sends a file shaped like GeraDPEC's output.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using Microsoft.Win32;
using nfec.recepcaolotenfe;
using nfec.consSitNFe;
using nfec.nfestatusservico;
using nfec.inutilizanfe;
using nfec.consultanfedest;
using nfec.servicoDPEC;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.Windows.Forms;

namespace nfec
{
    public partial class nfecsharp : Infecsharp
    {
        #region Public Methods

        /// <summary>
        /// Valida um arquivo Xml da Nota Fiscal Eletronica conforme o schema informado.
        /// Exemplo: ValidarArquivoXML("c:\\arquivo_assinado_do_lote.xml", "enviNfe_v1.10.xsd", true)
        /// </summary>
        public string ValidarArquivoXML(string pathArquivo, string schema, bool exbForm) {
            // Stays empty if ValidaLicenca fails, so the caller then gets an empty string;
            // otherwise it becomes "OK" or the error report built below.
            string retorno = string.Empty;
            bool valido = false;
            #region validar licensa
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                try {
                    #region
                    // An empty PathPrincipal falls back to the startup folder; e.g. PathPrincipal
                    // "C:\app" gives C:\app\nfe\retornos\retValidacao.txt. The old report is
                    // removed first, so a report found after a failed validation is not a leftover
                    // from an earlier run.
                    string retFile = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\retornos\\retValidacao.txt";
                    if (File.Exists(retFile))
                        File.Delete(retFile);

                    // The schema name is joined to the nfe\schemas folder; e.g.
                    // "enviNfe_v1.10.xsd" is looked up as ...\nfe\schemas\enviNfe_v1.10.xsd.
                    valido = objNFe.ValidarXML(pathArquivo, (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\schemas\\" + schema);
                    if (valido)
                        retorno = "OK";
                    else if (File.Exists(retFile)) {
                        // The VerProc value chooses the layout XSD whose xs:documentation texts
                        // are used to explain each failing element.
                        string verProc = rkApp.GetValue("VerProc").ToString();
                        string xsdDoc = string.Empty;

                        // Only the first character counts: "2" selects the v2.00 layout and "3"
                        // the v3.10 layout; any other leaves xsdDoc empty and appends a message.
                        if (verProc.Substring(0, 1) == "2")
                            xsdDoc = "leiauteNFe_v2.00.xsd";
                        else if (verProc.Substring(0, 1) == "3")
                            xsdDoc = "leiauteNFe_v3.10.xsd";
                        else
                            retorno += util.MostrarMensagem("Falha ao identificar xsd de documentação (chave VerProc).", "NFeDLL - ValidarArquivoXML", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        // With an empty xsdDoc this path is the schemas folder itself, so the
                        // existence check below fails and appends its message.
                        string fileXsdDoc = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\schemas\\" + xsdDoc;
                        if (!File.Exists(fileXsdDoc))
                            retorno += util.MostrarMensagem("Problemas ao localizar path de xsd/documentação.\r\n" + fileXsdDoc, "NFeDLL - ValidarArquivoXML", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        // Any failure to open or read the XSD ends in the outer catch.
                        StreamReader sReadXSD = new StreamReader(fileXsdDoc);
                        string lSReadXSD = string.Empty;
                        StringBuilder textoXSD = new StringBuilder();
                        // Lines are joined with no separator, so the searches below run over one
                        // long string.
                        while ((lSReadXSD = sReadXSD.ReadLine()) != null) {
                            textoXSD.Append(lSReadXSD);
                        }
                        sReadXSD.Close();

                        // Each report line is either turned into a numbered, documented entry or
                        // copied unchanged.
                        StreamReader sRead = new StreamReader(retFile);
                        StringBuilder msgErro = new StringBuilder();
                        string linha = string.Empty;
                        string nomeTag = string.Empty;
                        int contaErros = 0;
                        while (sRead.Peek() >= 0) {
                            linha = sRead.ReadLine();
                            // IndexOf must be greater than zero, so a line that starts with
                            // "/nfe:" is copied as plain text.
                            if (linha.IndexOf("/nfe:") > 0)
                            {
                                try
                                {
                                // The counter is raised before parsing, so a line that fails to
                                // parse still uses up a number.
                                contaErros += 1;
                                string txtSProc = textoXSD.ToString();

                                string textElement = string.Empty;
                                    int startI = 0;
                                    int finalI = 0;
                                    // The tag name is the text between the first "/nfe:" and the
                                    // last single quote; e.g. the line "erro em '/nfe:cUF'" gives
                                    // "cUF".
                                    nomeTag = linha.Substring(linha.IndexOf("/nfe:") + 5, linha.LastIndexOf("'") - (linha.IndexOf("/nfe:") + 5));
                                    // When name="tag" appears in the XSD, everything before it is
                                    // cut and the first xs:documentation after it is taken; 18 is
                                    // the length of the opening tag. If the name is absent,
                                    // textElement stays empty.
                                    if (txtSProc.IndexOf("name=\"" + nomeTag + "\"") > 0) {
                                        txtSProc = txtSProc.Remove(0, txtSProc.IndexOf("name=\"" + nomeTag + "\""));
                                        startI = txtSProc.IndexOf("<xs:documentation>") + 18;
                                        finalI = txtSProc.IndexOf("</xs:documentation>");
                                        textElement = txtSProc.Substring(startI, finalI - startI);
                                    }
		                            // Produces an entry such as "## 1. 'cUF': text", where text is
		                            // the documentation found.
		                            msgErro.Append("## " + contaErros + ". '" + nomeTag + "': " + textElement + "\r\n");
		                        }
                                catch
                                {
                                    // A failed Substring, e.g. a negative length when no quote
                                    // follows the marker, adds this marker with no line break.
                                    msgErro.Append("<erro msg>");
                                }
                            } else {
                            // Lines with no element reference are copied through with a CRLF.
                            msgErro.Append(linha + "\r\n");
                            }
                        }
                        sRead.Close();
                        retorno = msgErro.ToString();

                        // With exbForm the report is shown in a modal frmMsg and the report file
                        // is deleted afterwards; without it the file stays on disk.
                        if (exbForm) {
                            frmMsg frm = new frmMsg();
                            frm.Text = "Validação - Alerta";
                            frm.txtMsg.Text = msgErro.ToString();
                            frm.txtMsg.SelectionLength = 0;
                            frm.ShowDialog();
                            File.Delete(retFile);
                        }
                    }
                    #endregion
                } catch (Exception eR) {
                    // Any exception in the branch above adds a message holding the exception text,
                    // the file path and the schema name.
                    retorno += util.MostrarMensagem("Erro 96 - ValidarArquivoXML.\r\n" + eR.Message + "\r\n" + pathArquivo + "#" + schema, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } finally {
                    // The key is closed on every path once it has been opened.
                    rkApp.Close();
                }
            }
            #endregion
            return retorno;
        }

        /// <summary>
        /// Gera arquivo xml para envio da DPEC a Receita Federal
        /// </summary>
        /// <param name="pathLoteXML">Path do arquivo de lote</param>
        public string GeraDPEC(string pathLoteXML) {
            // When ValidaLicenca fails, no file is read and the fixed text at the end is returned.
            if (ValidaLicenca()) {
                string retorno = "";
                string path = pathLoteXML;
                XmlDocument xmlArqLote = new XmlDocument();
                // The file must contain an enviNFe element with an idLote child; these lines sit
                // outside the try, so a load or lookup failure reaches the caller.
                xmlArqLote.Load(path);

                XmlNodeList oNodes = xmlArqLote.GetElementsByTagName("enviNFe");

                string idLote = oNodes[0]["idLote"].InnerText;

                // Unlike the registry-based paths elsewhere, the folder comes from
                // util.ParametroConfig with "c:\nfe-app" as its second argument; idLote
                // "000000000005" gives ...\nfe\arquivos\000000000005-env-dpec.xml.
                string arqSaida = util.ParametroConfig("PathPrincipal", "c:\\nfe-app") + "\\nfe\\arquivos\\" + idLote + "-env-dpec.xml";
                // The writer is opened before the try so that the catch can close it.
                StreamWriter arqSw = new StreamWriter(arqSaida);

                try {
                    StringBuilder texto = new StringBuilder();
                    texto.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    texto.Append("<envDPEC xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\">");
                    // The Id attribute is "DPEC" followed by the configured CNPJ, the same value
                    // written in the CNPJ tag below.
                    texto.Append("<infDPEC Id=\"DPEC" + util.ParametroConfig("CNPJ", "") + "\">");
                    texto.Append("<ideDec>");
                    texto.Append("<cUF>" + util.CodUFIBGE(util.ParametroConfig("UnidadeFederada", "")) + "</cUF>");
                    texto.Append("<tpAmb>" + util.ParametroConfig("ambiente", "2") + "</tpAmb>");
                    texto.Append("<verProc>" + util.ParametroConfig("verProc", "2") + "</verProc>");
                    texto.Append("<CNPJ>" + util.ParametroConfig("CNPJ", "") + "</CNPJ>");
                    texto.Append("<IE>" + util.ParametroConfig("IE", "") + "</IE>");
                    texto.Append("</ideDec>");

                    // One resNFe summary is appended for each NFe element in the batch.
                    oNodes = xmlArqLote.GetElementsByTagName("NFe");
                    for (int i = 0; i < oNodes.Count; i++) {
                        texto.Append("<resNFe>");
                        // The Id attribute is expected to carry a three-character prefix and then
                        // the 44-character key, so characters 3 to 46 form chNFe.
                        texto.Append("<chNFe>" + oNodes[i]["infNFe"].GetAttribute("Id").Substring(3, 44) + "</chNFe>");
                        // CNPJ is used when dest holds any CNPJ descendant, otherwise CPF; if
                        // neither exists, the null access ends in the catch.
                        if (oNodes[i]["infNFe"]["dest"].GetElementsByTagName("CNPJ").Count != 0) {
                            texto.Append("<CNPJ>" + oNodes[i]["infNFe"]["dest"]["CNPJ"].InnerText + "</CNPJ>");
                        } else {
                            texto.Append("<CPF>" + oNodes[i]["infNFe"]["dest"]["CPF"].InnerText + "</CPF>");
                        }
                        // The destination UF and the totals are copied as text, with no
                        // reformatting.
                        texto.Append("<UF>" + oNodes[i]["infNFe"]["dest"]["enderDest"]["UF"].InnerText + "</UF>");
                        texto.Append("<vNF>" + oNodes[i]["infNFe"]["total"]["ICMSTot"]["vNF"].InnerText + "</vNF>");
                        texto.Append("<vICMS>" + oNodes[i]["infNFe"]["total"]["ICMSTot"]["vICMS"].InnerText + "</vICMS>");
                        texto.Append("<vST>" + oNodes[i]["infNFe"]["total"]["ICMSTot"]["vST"].InnerText + "</vST>");
                        texto.Append("</resNFe>");
                    }

                    texto.Append("</infDPEC>");
                    texto.Append("</envDPEC>");

                    // The whole document is written in one call, so a failure while building
                    // leaves the output file empty.
                    arqSw.WriteLine(texto);
                    arqSw.Close();
                    retorno = "DPEC gerado com sucesso.";

                } catch (Exception erro) {
                    // On any failure the writer is closed and the caller gets only the fixed
                    // failure text set last.
                    arqSw.Close();
                    retorno += util.MostrarMensagem("Erro 96 - GerarDPEC.\r\n" + erro.Message + "\r\n" + pathLoteXML + "#", "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    retorno = "Falha na geração da DPEC.";
                }
                return retorno;
            }
            return "Falha na geração.";
        }

        /// <param name="pathNFe">Path dos arquivos de NFe separados por ';'. Exemplo: c:\arquivo.xml;c:\arquivo2.xml</param>
        /// <param name="idLote">Codigo identificador do lote. Exemplo: 5</param>
        public string GerarLote(string pathNFe, int idLote) {
            // When ValidaLicenca fails, the fixed failure text at the end is returned and no file
            // is touched.
            if (ValidaLicenca()) {
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                // D12 pads the lot number to twelve digits; idLote 5 gives
                // ...\nfe\lotes\000000000005-env-lot.xml.
                string pathEnvLote = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\lotes\\" + string.Format("{0:D12}", idLote) + "-env-lot.xml";
                if (File.Exists(pathEnvLote))
                    File.Delete(pathEnvLote);

                StreamWriter streamW = new StreamWriter(pathEnvLote);
                try {
                    StringBuilder textoArquivo = new StringBuilder();
                    textoArquivo.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    // Registry values are joined as text; a missing value is null and adds nothing
                    // to the string.
                    textoArquivo.Append("<enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + rkApp.GetValue("verProc") + "\">");

                    textoArquivo.Append("<idLote>" + string.Format("{0:D12}", idLote) + "</idLote>");
                    textoArquivo.Append("<indSinc>" + rkApp.GetValue("indSinc") + "</indSinc>");

                    // Entries are split on ';' and empty ones are skipped, so
                    // "c:\a-assinado.xml;c:\b-assinado.xml;" yields two files.
                    string[] arquivosNFe = pathNFe.Split(';');
                    for (int i = 0; i < arquivosNFe.Length; i++) {
                        if (arquivosNFe[i] != string.Empty) {
                            // A missing file adds a message to the returned path string, and the
                            // batch is written without it.
                            if (!File.Exists(arquivosNFe[i]))
                                pathEnvLote += util.MostrarMensagem("Arquivo NF-e Inexistente \r\n" + arquivosNFe[i], "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            else {
                                StreamReader streamR = new StreamReader(arquivosNFe[i]);
                                string conteudoNFe = streamR.ReadToEnd();
                                // A leading XML declaration is cut at the first "?>" and the rest
                                // is trimmed, so each NF-e is embedded as a plain element.
                                textoArquivo.Append(conteudoNFe.Substring(conteudoNFe.StartsWith("<?xml") ? conteudoNFe.IndexOf("?>") + 2 : 0).Trim());
                                streamR.Close();
                                // After an NF-e is embedded, its file is renamed by replacing
                                // "assinado.xml" with the padded lot name, e.g.
                                // c:\x\1-assinado.xml with lot 5 becomes
                                // c:\x\1-000000000005-env-lot.xml. An existing target is deleted
                                // first because File.Move throws when the destination exists.
                                if (File.Exists(arquivosNFe[i].Replace("assinado.xml", string.Format("{0:D12}", idLote) +
                                    "-env-lot.xml")))
                                    File.Delete(arquivosNFe[i].Replace("assinado.xml", string.Format("{0:D12}", idLote) +
                                        "-env-lot.xml"));
                                File.Move(arquivosNFe[i], arquivosNFe[i].Replace("assinado.xml", string.Format("{0:D12}", idLote) +
                                    "-env-lot.xml"));
                            }
                        }
                    }
                    textoArquivo.Append("</enviNFe>");
                    // Content is written only after the loop completes, so an exception leaves the
                    // batch file empty while any NF-e files already renamed stay renamed.
                    streamW.WriteLine(textoArquivo);
                } catch (Exception erro) {
                    pathEnvLote += util.MostrarMensagem("Erro inesperado ao tentar gerar arquivo de Lote. \r\n" + erro.Message, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } finally {
                    streamW.Close();
                    rkApp.Close();
                }
                // The caller gets the batch path, followed by any messages appended above.
                return pathEnvLote;
            }
            return "Falha na geração do lote.";
        }

        /// <summary>
        /// Verifica o status do serviço da Receita Fisderal.
        /// </summary>
        public string NfeStatusServico() {
            if (ValidaLicenca()) {
                string retorno = string.Empty;
                // Without valid registry parameters no service call is made and
                // "<falha-parametros>" is returned.
                if (!ValidaRegistro()) {
                    retorno = "<falha-parametros>";
                } else {
                    util objNFe = new util();
                    RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                    try {
                        // The UF is converted with util.CodUFIBGE, the service URL is trimmed, and
                        // tracing is on only when AtivaTrace is exactly "1".
                        retorno = objNFe.NfeStatusServico(util.CodUFIBGE(rkApp.GetValue("UnidadeFederada").ToString()).ToString(), rkApp.GetValue("Ambiente").ToString(), rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NfeStatusServico").ToString().Trim(), rkApp.GetValue("AtivaTrace").ToString() == "1");
                    } catch (Exception eR) {
                        retorno += util.MostrarMensagem("Erro 90 - NfeStatusServico.\r\n" + eR.Message, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    } finally {
                        rkApp.Close();
                    }
                }
                return retorno;
            }
            return "Falha na verificação do status do serviço.";
        }

        /// <summary>
        /// Queries a taxpayer's registration by UF and CNPJ through util.NfeCadastro, using the
        /// registry certificate serial and trace flag.
        /// </summary>
        public string NfeConsultaCadastro(string UF, string CNPJ) {
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string retorno = string.Empty;
                try {
                    // The UF is upper-cased before the call, and the CNPJ is passed unchanged.
                    retorno = objNFe.NfeCadastro(UF.ToUpper(), CNPJ, rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("AtivaTrace").ToString() == "1");
                } catch (Exception eR) {
                    retorno += util.MostrarMensagem("Erro 90 - NFeCadastro.\r\n" + eR.Message, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } finally {
                    rkApp.Close();
                }
                return retorno;
            }
            return "Falha na consulta.";
        }

        /// <summary>
        /// Builds the voiding request for the NF-e number range nNFIni to nNFFin, signs it, and
        /// sends the signed file through util.NfeInutilizacao.
        /// </summary>
        public string NfeInutilizacao(string ano, string nNFIni, string nNFFin, string xJust) {
            if (ValidaLicenca()) {
                string retorno = string.Empty;
                // The length is checked on the raw justification, before LimpaTexto runs; e.g. a
                // 14-character text is rejected without touching the registry or any file.
                if (xJust.Length < 15)
                    retorno = "A justificativa deve ter no mínimo 15 caracteres.";
                else {
                    RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                    // The ID joins the UF code, ano via CortaTextoEsquerda, the cleaned CNPJ,
                    // modelo padded to 2, serie to 3, and both numbers to 9 digits; e.g. modelo
                    // 55, serie 1 and range 10 to 20 end in "55001000000010000000020". This line
                    // is outside the try, so non-numeric input throws to the caller.
                    string ID = "ID" + util.CodUFIBGE(rkApp.GetValue("UnidadeFederada").ToString()) + util.CortaTextoEsquerda(ano, 2) + util.LimpaTexto(rkApp.GetValue("CNPJ").ToString()) + string.Format("{0:D2}", Convert.ToInt32(rkApp.GetValue("modelo").ToString())) + string.Format("{0:D3}", Convert.ToInt32(rkApp.GetValue("serie").ToString())) + string.Format("{0:D9}", Convert.ToInt32(nNFIni)) + string.Format("{0:D9}", Convert.ToInt32(nNFFin));

                    string pathLoteInu = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\arquivos\\" + ID + "-ped-inu.xml";
                    try {
                        if (File.Exists(pathLoteInu))
                            File.Delete(pathLoteInu);

                        // The unsigned request is written to nfe\arquivos under the ID, replacing
                        // any earlier file.
                        StreamWriter swInutiliza = new StreamWriter(pathLoteInu, false);
                        try {
                            swInutiliza.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                            // The versao attribute is "1.07" when verProc is "1.10"; otherwise
                            // verProc is used as stored.
                            swInutiliza.WriteLine("<inutNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + (rkApp.GetValue("verProc").ToString() == "1.10" ? "1.07" : rkApp.GetValue("verProc").ToString()) + "\">");
                            swInutiliza.WriteLine("<infInut Id=\"" + ID + "\">");
                            swInutiliza.WriteLine("<tpAmb>" + rkApp.GetValue("Ambiente").ToString() + "</tpAmb>");
                            swInutiliza.WriteLine("<xServ>INUTILIZAR</xServ>");
                            swInutiliza.WriteLine("<cUF>" + util.CodUFIBGE(rkApp.GetValue("UnidadeFederada").ToString()) + "</cUF>");
                            swInutiliza.WriteLine("<ano>" + util.CortaTextoEsquerda(ano, 2) + "</ano>");
                            swInutiliza.WriteLine("<CNPJ>" + util.LimpaTexto(rkApp.GetValue("CNPJ").ToString()) + "</CNPJ>");
                            swInutiliza.WriteLine("<mod>" + string.Format("{0:D2}", Convert.ToInt32(rkApp.GetValue("modelo").ToString())) + "</mod>");
                            swInutiliza.WriteLine("<serie>" + rkApp.GetValue("serie").ToString() + "</serie>");
                            swInutiliza.WriteLine("<nNFIni>" + nNFIni + "</nNFIni>");
                            swInutiliza.WriteLine("<nNFFin>" + nNFFin + "</nNFFin>");
                            // The justification goes into the XML after LimpaTexto, while the
                            // length check above used the raw text.
                            swInutiliza.WriteLine("<xJust>" + util.LimpaTexto(xJust) + "</xJust>");
                            swInutiliza.WriteLine("</infInut></inutNFe>");
                        } finally {
                            // The writer is closed in finally so that the file is complete before
                            // it is signed.
                            swInutiliza.Close();
                        }
                        // The signed file is expected in arquivos\assinado with the
                        // "-ped-inu-assinado.xml" suffix. It is deleted first, so its presence
                        // after signing shows that AssinarArquivoXML produced it.
                        string pathLoteInuAssinado = (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\arquivos\\assinado\\" + ID + "-ped-inu-assinado.xml";
                        if (File.Exists(pathLoteInuAssinado))
                            File.Delete(pathLoteInuAssinado);

                        // Passes the unsigned file and "infInut" to AssinarArquivoXML; the signed
                        // file is then looked up at the path built above.
                        AssinarArquivoXML(pathLoteInu, "infInut");

                        if (File.Exists(pathLoteInuAssinado)) {
                            util objNFe = new util();
                            // Certificate, URL and trace flag are read here through
                            // util.ParametroConfig rather than from rkApp.
                            retorno = objNFe.NfeInutilizacao(util.ParametroConfig("NoSerieCertificado", "xxx"), util.ParametroConfig("NfeInutilizacao", ""), pathLoteInuAssinado, util.ParametroConfig("AtivaTrace", "0") == "1");
                        } else {
                            // When no signed file is found, the caller receives this text followed
                            // by the MostrarMensagem result.
                            retorno = "Arquivo assinado não localizado.\r\n" + pathLoteInuAssinado;
                            retorno += util.MostrarMensagem(retorno, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    } catch (Exception eR) {
                        retorno += util.MostrarMensagem("Erro 91 - NFeInutilizacao.\r\n" + eR.Message + "\r\n" + ID + "#" + xJust, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    } finally {
                        rkApp.Close();
                    }
                }
                return retorno;
            }
            return "Falha na inutilização.";
        }

        /// <summary>
        /// Consulta o nro do Recibo/Autorizacao enviado em um lote.
        /// </summary>
        public string NfeRetAutorizacao(string nRec) {
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string retorno = string.Empty;
                try {
                    // The receipt number is sent with the ambiente, certificate serial and trimmed
                    // NFeRetAutorizacao URL from the registry.
                    retorno = objNFe.NfeRetAutorizacao(rkApp.GetValue("Ambiente").ToString(), rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NFeRetAutorizacao").ToString().Trim(), nRec, rkApp.GetValue("AtivaTrace").ToString() == "1");
                } catch (Exception eR) {
                    retorno += util.MostrarMensagem("Erro 98 - NfeRetAutorização.\r\n" + eR.Message + "\r\n" + nRec, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After an exception the caller sees only "Erro 98", not the message text.
                    retorno = "Erro 98";
                } finally {
                    rkApp.Close();
                }
                return retorno;
            }
            return "Falha na consulta do processamento.";
        }

        /// <summary>
        /// Queries the processing result of a lot receipt through util.NfeRetRecepcao; this method
        /// runs without a ValidaLicenca gate.
        /// </summary>
        public string NfeRetRecepcao(string nRec) {
            util objNFe = new util();
            RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
            string retorno = string.Empty;
            try {
                // Same arguments as NfeRetAutorizacao, but the URL comes from the NfeRetRecepcao
                // registry value.
                retorno = objNFe.NfeRetRecepcao(rkApp.GetValue("Ambiente").ToString(), rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NfeRetRecepcao").ToString().Trim(), nRec, rkApp.GetValue("AtivaTrace").ToString() == "1");
            } catch (Exception eR) {
                retorno += util.MostrarMensagem("Erro 98 - NfeRetRecepcao.\r\n" + eR.Message + "\r\n" + nRec, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                retorno = "Erro 98";
            } finally {
                rkApp.Close();
            }
            return retorno;
        }

        public string NfeAutorizacao(string pathLoteXML) {
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string retorno = string.Empty;
                try {
                    // Sends the batch file at pathLoteXML to the URL in the NFeAutorizacao
                    // registry value, signed with the configured certificate.
                    retorno = objNFe.NfeAutorizacao(rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NFeAutorizacao").ToString(), pathLoteXML, rkApp.GetValue("AtivaTrace").ToString() == "1");
                } catch (Exception eR) {
                    retorno += util.MostrarMensagem("Erro 94 - NFeAutorização.\r\n" + eR.Message + "\r\n" + pathLoteXML, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After an exception the caller sees only "Erro 94".
                    retorno = "Erro 94";
                } finally {
                    rkApp.Close();
                }
                return retorno;
            }
            return "Falha na autorização da NFe.";
        }
        /// <summary>
        /// Sends a batch file like NfeAutorizacao, but to the URL in the NfeRecepcao registry value
        /// through util.NfeRecepcao.
        /// </summary>
        public string NfeRecepcao(string pathLoteXML) {
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string retorno = string.Empty;
                try {
                    // The registry value names differ in case from NfeAutorizacao's ("NfeRecepcao"
                    // here), so each has its own entry.
                    retorno = objNFe.NfeRecepcao(rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NfeRecepcao").ToString(), pathLoteXML, rkApp.GetValue("AtivaTrace").ToString() == "1");
                } catch (Exception eR) {
                    retorno += util.MostrarMensagem("Erro 94 - NFeRecepcao.\r\n" + eR.Message + "\r\n" + pathLoteXML, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    retorno = "Erro 94";
                } finally {
                    rkApp.Close();
                }
                return retorno;
            }
            return "Falha na recepção.";
        }

        /// <summary>
        /// Sends a DPEC file to the contingency web service, saves the reply, moves the sent file
        /// when a registration number returns, and returns "cStat-xMotivo#nRegDPEC".
        /// </summary>
        public string RecepcaoDPEC(string pathDPECXml) {
            if (ValidaLicenca()) {
                // PathPrincipal comes from the registry, while certificate, URL and trace flag
                // come from util.ParametroConfig below.
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                Certificado objCert = new Certificado();

                string nroSerieCertificado = util.ParametroConfig("NoSerieCertificado", "xxx");
                string urlNfeRecepcaoDPEC = util.ParametroConfig("NfeRecepcaoDPEC", "");
                bool trace = util.ParametroConfig("AtivaTrace", "") == "1";

                SCERecepcaoRFB objSCERecepcaoRFB = new SCERecepcaoRFB();
                sceCabecMsg cabec = new sceCabecMsg();
                // The header version "1.01" matches the versao that GeraDPEC writes in envDPEC,
                // and it is reused when the reply file is written.
                cabec.versaoDados = "1.01";
                objSCERecepcaoRFB.sceCabecMsgValue = cabec;
                objSCERecepcaoRFB.Url = urlNfeRecepcaoDPEC;

                //Proxy
                RegistryKey objProx = Registry.CurrentUser.OpenSubKey("nfe\\proxy");
                string proxyuri = objProx.GetValue("Host").ToString() == string.Empty ? string.Empty : "http://" + objProx.GetValue("Host").ToString() + ":" + objProx.GetValue("Porta").ToString();
                string proxyu = objProx.GetValue("Usuario").ToString();
                string proxys = objProx.GetValue("Senha").ToString();

                objProx.Close();

                // A proxy is set only when host, user and password are all non-empty, so a host
                // without credentials sends directly.
                if (proxyuri != string.Empty && proxyu != string.Empty && proxys != string.Empty) {
                    if (trace)
                        System.Windows.Forms.MessageBox.Show("uri: " + proxyuri + "\r\n" + "Usuario: " + proxyu + "\r\n" + "Senha: " + "********", "Proxy", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    System.Net.WebProxy myProxy = new System.Net.WebProxy();
                    myProxy.Address = new Uri(proxyuri);
                    myProxy.Credentials = new System.Net.NetworkCredential(proxyu, proxys);
                    objSCERecepcaoRFB.Proxy = myProxy;
                }

                // The client certificate is found by the configured serial number through
                // Certificado.BuscaNroSerie.
                objSCERecepcaoRFB.ClientCertificates.Add(objCert.BuscaNroSerie(nroSerieCertificado, false, trace));
                string xmlStr = string.Empty;
                StreamReader sRead = new StreamReader(pathDPECXml);
                while (sRead.Peek() >= 0) xmlStr += sRead.ReadLine();
                sRead.Close();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlStr);

                if (trace)
                    System.Windows.Forms.MessageBox.Show(doc.DocumentElement.InnerXml, "Envio de Msg - SCERecepcaoRFB (Serviço de Contingência DPEC)");

                XmlNode xnlResult = objSCERecepcaoRFB.sceRecepcaoDPEC(doc.DocumentElement);

                // When the reply has no child markup, its inner text is used instead.
                string xmlResp = xnlResult.InnerXml == string.Empty ? xnlResult.InnerText : xnlResult.InnerXml;

                objSCERecepcaoRFB.Dispose();

                if (trace)
                    System.Windows.Forms.MessageBox.Show(xnlResult.InnerText, "Retorno de Msg - SCERecepcaoRFB (Serviço de Contingência DPEC)");

                // The reply is saved in nfe\retornos as "<nRegDPEC>-rec.xml", wrapped in retDPEC
                // with the header version.
                StreamWriter arqSWrite = new StreamWriter((rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\retornos\\" + RetornaValorTag(xmlResp, "nRegDPEC") + "-rec.xml");
                arqSWrite.WriteLine("<retDPEC versao=\"" + cabec.versaoDados + "\">" + xmlResp + "</retDPEC>");
                arqSWrite.Close();
                // Only when the reply mentions nRegDPEC is the sent file moved to
                // lotes\transmitidos. Its new name is the first 20 characters of the old file name
                // plus "-nRec" and the nRec value, so names shorter than 20 characters throw.
                if (xmlResp.IndexOf("nRegDPEC") > 0) {
                    string nLoteArqOld = pathDPECXml.Substring(pathDPECXml.LastIndexOf("\\") + 1, 20);
                    File.Move(pathDPECXml, (rkApp.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : rkApp.GetValue("PathPrincipal").ToString()) + "\\nfe\\lotes\\transmitidos\\" + nLoteArqOld + "-nRec" + RetornaValorTag(xmlResp, "nRec") + ".xml");
                }
                rkApp.Close();

                // Removes a namespaced cStat opening tag if one is left in the returned value; a
                // "-" separator is added only when a code remains.
                string cStat = RetornaValorTag(xmlResp, "cStat").Trim().Replace("<cStat xmlns=\"http://www.portalfiscal.inf.br/nfe\">", string.Empty);
                if (cStat != string.Empty)
                    cStat += "-";
                // With cStat "124", xMotivo "X" and nRegDPEC "N" the result is "124-X#N". When
                // both xMotivo and nRegDPEC are empty, the string is just "#" and the raw reply
                // text is returned instead.
                xmlResp = RetornaValorTag(xmlResp, "xMotivo") + "#" + RetornaValorTag(xmlResp, "nRegDPEC");
                xmlResp = xmlResp.Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/nfe\">", string.Empty);
                return xmlResp == "#" ? xnlResult.InnerText : cStat + xmlResp;
            }
            return "Falha no processamento.";
        }

        /// <summary>
        /// Consulta o protocolo de uma NFe
        /// </summary>
        /// <param name="chNFe">Chave de acesso da NFe</param>
        public string NfeConsulta(string chNFe) {
            if (ValidaLicenca()) {
                util objNFe = new util();
                RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("nfe", true);
                string retorno = string.Empty;
                try {
                    // The access key is sent with the ambiente, certificate serial and
                    // NfeConsultaProtocolo URL from the registry.
                    retorno = objNFe.NfeConsulta(rkApp.GetValue("Ambiente").ToString(), rkApp.GetValue("NoSerieCertificado").ToString(), rkApp.GetValue("NfeConsultaProtocolo").ToString(), chNFe, rkApp.GetValue("AtivaTrace").ToString() == "1");
                } catch (Exception eR) {
                    retorno += util.MostrarMensagem("Erro 93 - NFeConsulta.\r\n" + eR.Message + "\r\n" + chNFe, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After an exception the caller sees only "Erro 93".
                    retorno = "Erro 93";
                } finally {
                    rkApp.Close();
                }
                return retorno;
            }
            return "Falha na consulta.";
        }
        #endregion
    }
}
