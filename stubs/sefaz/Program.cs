// Stand-in for the SEFAZ NF-e web services (a government server that cannot be had here),
// for the tests and the example only. It verifies no signature.
// Usage: sefaz.exe PORT DATADIR

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;

namespace sefaz
{
    static class Program
    {
        const string NS = "http://www.portalfiscal.inf.br/nfe";
        const string WSDL = "http://www.portalfiscal.inf.br/nfe/wsdl/";
        const string SOAP11 = "http://schemas.xmlsoap.org/soap/envelope/";
        const string SOAP12 = "http://www.w3.org/2003/05/soap-envelope";
        const string VERAPLIC = "SEFAZ-STUB";
        const string NAO_CONSTA = "Rejeicao: NF-e nao consta na base de dados da SEFAZ";

        static string dados;

        static readonly Dictionary<string, string> operacoes = new Dictionary<string, string>
        {
            { "NfeStatusServico2", "nfeStatusServicoNF2" },
            { "NfeRecepcao2", "nfeRecepcaoLote2" },
            { "NfeRetRecepcao2", "nfeRetRecepcao2" },
            { "NfeAutorizacao", "nfeAutorizacaoLote" },
            { "NfeRetAutorizacao", "nfeRetAutorizacaoLote" },
            { "NfeConsulta2", "nfeConsultaNF2" },
            { "NfeInutilizacao2", "nfeInutilizacaoNF2" },
            { "NfeCancelamento2", "nfeCancelamentoNF2" },
            { "RecepcaoEvento", "nfeRecepcaoEvento" },
            { "CadConsultaCadastro2", "consultaCadastro2" },
            { "NFeDistribuicaoDFe", "nfeDistDFeInteresse" },
            { "NfeConsultaDest", "nfeConsultaNFDest" },
            { "NfeDownloadNF", "nfeDownloadNF" },
            { "SCERecepcaoRFB", "sceRecepcaoDPEC" },
            { "SCEConsultaRFB", "sceConsultaDPEC" },
        };

        static readonly Dictionary<string, string> codigosUF = new Dictionary<string, string>
        {
            { "RO", "11" }, { "AC", "12" }, { "AM", "13" }, { "RR", "14" }, { "PA", "15" }, { "AP", "16" },
            { "TO", "17" }, { "MA", "21" }, { "PI", "22" }, { "CE", "23" }, { "RN", "24" }, { "PB", "25" },
            { "PE", "26" }, { "AL", "27" }, { "SE", "28" }, { "BA", "29" }, { "MG", "31" }, { "ES", "32" },
            { "RJ", "33" }, { "SP", "35" }, { "PR", "41" }, { "SC", "42" }, { "RS", "43" }, { "MS", "50" },
            { "MT", "51" }, { "GO", "52" }, { "DF", "53" },
        };

        static int Main(string[] args)
        {
            int porta;
            if (args.Length != 2 || !int.TryParse(args[0], out porta))
            {
                Console.Error.WriteLine("uso: sefaz.exe PORTA PASTA_DE_DADOS");
                return 2;
            }
            dados = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(dados);

            // The listener takes plain HTTP on the loopback address only, with no TLS and no
            // client certificate. The real SEFAZ endpoints are reached over HTTPS with a client
            // certificate.
            string endereco = "http://127.0.0.1:" + porta + "/";
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(endereco);
            ouvinte.Start();
            Console.WriteLine("sefaz: escutando em " + endereco);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext contexto = null;
                try
                {
                    contexto = ouvinte.GetContext();
                    Atender(contexto);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("sefaz: " + e.Message);
                    if (contexto != null)
                    {
                        try { contexto.Response.Abort(); } catch { }
                    }
                }
            }
        }

        // ---------------------------------------------------------------- SOAP

        static void Atender(HttpListenerContext contexto)
        {
            byte[] corpo;
            using (MemoryStream ms = new MemoryStream())
            {
                contexto.Request.InputStream.CopyTo(ms);
                corpo = ms.ToArray();
            }
            string tipo = contexto.Request.ContentType ?? "";
            string envNs = tipo.IndexOf("text/xml", StringComparison.OrdinalIgnoreCase) >= 0 ? SOAP11 : SOAP12;
            string resposta;
            int status = 200;
            try
            {
                XmlDocument pedido = new XmlDocument();
                pedido.PreserveWhitespace = true;
                pedido.XmlResolver = null;
                pedido.Load(new MemoryStream(corpo));
                XmlElement envelope = pedido.DocumentElement;
                if (envelope.LocalName != "Envelope" || (envelope.NamespaceURI != SOAP11 && envelope.NamespaceURI != SOAP12))
                {
                    throw new Exception("Envelope SOAP esperado");
                }
                envNs = envelope.NamespaceURI;
                XmlElement body = Filho(envelope, "Body");
                XmlElement msg = body == null ? null : PrimeiroFilho(body);
                XmlElement documento = msg == null ? null : PrimeiroFilho(msg);
                if (documento == null)
                {
                    throw new Exception("Corpo SOAP vazio");
                }
                string servico = msg.NamespaceURI.StartsWith(WSDL) ? msg.NamespaceURI.Substring(WSDL.Length) : "";
                string operacao;
                if (!operacoes.TryGetValue(servico, out operacao))
                {
                    throw new Exception("Servico desconhecido: " + msg.NamespaceURI);
                }

                XmlDocument saida = new XmlDocument();
                XmlElement env = saida.CreateElement("soap", "Envelope", envNs);
                saida.AppendChild(env);
                XmlElement corpoResp = saida.CreateElement("soap", "Body", envNs);
                env.AppendChild(corpoResp);
                XmlElement resultado = saida.CreateElement(operacao + "Result", msg.NamespaceURI);
                corpoResp.AppendChild(resultado);
                Responder(documento, resultado);
                resposta = Texto(saida);
                Console.WriteLine("sefaz: " + servico + " " + documento.LocalName);
            }
            catch (Exception e)
            {
                status = 500;
                resposta = Falha(envNs, e.Message);
                Console.WriteLine("sefaz: falha: " + e.Message);
            }
            Console.Out.Flush();

            byte[] bytes = new UTF8Encoding(false).GetBytes(resposta);
            HttpListenerResponse r = contexto.Response;
            r.StatusCode = status;
            r.ContentType = (envNs == SOAP11 ? "text/xml" : "application/soap+xml") + "; charset=utf-8";
            r.ContentLength64 = bytes.Length;
            r.OutputStream.Write(bytes, 0, bytes.Length);
            r.OutputStream.Close();
        }

        static string Falha(string envNs, string mensagem)
        {
            XmlDocument saida = new XmlDocument();
            XmlElement env = saida.CreateElement("soap", "Envelope", envNs);
            saida.AppendChild(env);
            XmlElement body = saida.CreateElement("soap", "Body", envNs);
            env.AppendChild(body);
            XmlElement falha = saida.CreateElement("soap", "Fault", envNs);
            body.AppendChild(falha);
            if (envNs == SOAP11)
            {
                falha.AppendChild(saida.CreateElement("faultcode")).InnerText = "soap:Client";
                falha.AppendChild(saida.CreateElement("faultstring")).InnerText = mensagem;
            }
            else
            {
                XmlElement codigo = saida.CreateElement("soap", "Code", envNs);
                falha.AppendChild(codigo);
                codigo.AppendChild(saida.CreateElement("soap", "Value", envNs)).InnerText = "soap:Sender";
                XmlElement razao = saida.CreateElement("soap", "Reason", envNs);
                falha.AppendChild(razao);
                XmlElement texto = saida.CreateElement("soap", "Text", envNs);
                texto.SetAttribute("xml:lang", "pt-BR");
                texto.InnerText = mensagem;
                razao.AppendChild(texto);
            }
            return Texto(saida);
        }

        static string Texto(XmlDocument doc)
        {
            XmlWriterSettings conf = new XmlWriterSettings();
            conf.Encoding = new UTF8Encoding(false);
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, conf))
                {
                    doc.Save(w);
                }
                return new UTF8Encoding(false).GetString(ms.ToArray());
            }
        }

        // ---------------------------------------------------------------- services

        static void Responder(XmlElement pedido, XmlElement resultado)
        {
            switch (pedido.LocalName)
            {
                case "consStatServ": StatusServico(pedido, resultado); break;
                case "enviNFe": ReceberLote(pedido, resultado); break;
                case "consReciNFe": ConsultarRecibo(pedido, resultado); break;
                case "consSitNFe": ConsultarSituacao(pedido, resultado); break;
                case "inutNFe": Inutilizar(pedido, resultado); break;
                case "cancNFe": Cancelar(pedido, resultado); break;
                case "envEvento": RegistrarEventos(pedido, resultado); break;
                case "ConsCad": ConsultarCadastro(pedido, resultado); break;
                case "distDFeInt": Distribuir(pedido, resultado); break;
                case "consNFeDest": ConsultarDestinatario(pedido, resultado); break;
                case "downloadNFe": Baixar(pedido, resultado); break;
                case "envDPEC": ReceberDPEC(pedido, resultado); break;
                case "consDPEC": ConsultarDPEC(pedido, resultado); break;
                default: throw new Exception("Pedido desconhecido: " + pedido.LocalName);
            }
        }

        static void StatusServico(XmlElement pedido, XmlElement resultado)
        {
            XmlElement ret = Raiz(resultado, "retConsStatServ", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", "107");
            Novo(ret, "xMotivo", "Servico em Operacao");
            Novo(ret, "cUF", Valor(pedido, "cUF"));
            Novo(ret, "dhRecbto", Agora());
            Novo(ret, "tMed", "1");
        }

        static void ReceberLote(XmlElement pedido, XmlElement resultado)
        {
            List<string> chaves = new List<string>();
            foreach (XmlElement nfe in Filhos(pedido, "NFe"))
            {
                XmlElement inf = Filho(nfe, "infNFe");
                string id = inf == null ? "" : inf.GetAttribute("Id");
                if (!id.StartsWith("NFe") || id.Length != 47)
                {
                    throw new Exception("NFe sem infNFe Id valido");
                }
                string chave = id.Substring(3);
                // Every NFe with a well-formed Id is stored and counted as authorised, with no
                // check of schema, signature or numbering. A key sent again overwrites the stored
                // file and stays authorised, where the real service rejects a duplicate NF-e.
                Gravar(Caminho("nfe", chave + ".xml"), nfe.OuterXml);
                string lista = Ler(Caminho("nsu.txt")) ?? "";
                if (Array.IndexOf(Linhas(lista), chave) < 0)
                {
                    File.AppendAllText(Caminho("nsu.txt"), chave + "\n");
                }
                chaves.Add(chave);
            }
            if (chaves.Count == 0)
            {
                throw new Exception("Lote sem NFe");
            }
            bool sinc = Valor(pedido, "indSinc") == "1";

            XmlElement ret = Raiz(resultado, "retEnviNFe", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", sinc ? "104" : "103");
            Novo(ret, "xMotivo", sinc ? "Lote processado" : "Lote recebido com sucesso");
            Novo(ret, "cUF", chaves[0].Substring(0, 2));
            Novo(ret, "dhRecbto", Agora());
            if (sinc)
            {
                foreach (string chave in chaves)
                {
                    ProtNFe(ret, Versao(pedido), TpAmb(pedido), chave);
                }
                return;
            }
            string nRec = NovoNumero();
            Gravar(Caminho("lote", nRec + ".txt"), string.Join("\n", chaves) + "\n");
            XmlElement infRec = Novo(ret, "infRec");
            Novo(infRec, "nRec", nRec);
            Novo(infRec, "tMed", "1");
        }

        static void ConsultarRecibo(XmlElement pedido, XmlElement resultado)
        {
            string nRec = Valor(pedido, "nRec") ?? "";
            string lote = Numerico(nRec) ? Ler(Caminho("lote", nRec + ".txt")) : null;
            string[] chaves = lote == null ? new string[0] : Linhas(lote);
            string tpAmb = TpAmb(pedido);

            XmlElement ret = Raiz(resultado, "retConsReciNFe", pedido);
            Novo(ret, "tpAmb", tpAmb);
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "nRec", nRec);
            // A stored receipt always answers 104 with every NF-e of the lot authorised. This stub
            // never answers that the lot is still in processing, which the real service can do
            // with 105.
            Novo(ret, "cStat", lote == null ? "106" : "104");
            Novo(ret, "xMotivo", lote == null ? "Lote nao localizado" : "Lote processado");
            Novo(ret, "cUF", chaves.Length > 0 ? chaves[0].Substring(0, 2) : Valor(Filho(Filho(pedido.OwnerDocument.DocumentElement, "Header"), "nfeCabecMsg"), "cUF"));
            Novo(ret, "dhRecbto", Agora());
            foreach (string chave in chaves)
            {
                ProtNFe(ret, Versao(pedido), tpAmb, chave);
            }
        }

        static void ConsultarSituacao(XmlElement pedido, XmlElement resultado)
        {
            string chave = Valor(pedido, "chNFe") ?? "";
            bool conhecida = Conhecida(chave);
            bool cancelada = conhecida && File.Exists(Caminho("canc", chave));

            XmlElement ret = Raiz(resultado, "retConsSitNFe", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", !conhecida ? "217" : cancelada ? "101" : "100");
            Novo(ret, "xMotivo", !conhecida ? NAO_CONSTA : cancelada ? "Cancelamento de NF-e homologado" : "Autorizado o uso da NF-e");
            Novo(ret, "cUF", UFdaChave(chave));
            Novo(ret, "dhRecbto", Agora());
            Novo(ret, "chNFe", chave);
            if (conhecida)
            {
                ProtNFe(ret, Versao(pedido), TpAmb(pedido), chave);
            }
            if (cancelada)
            {
                ret.AppendChild(Importar(ret, Ler(Caminho("canc", chave))));
            }
        }

        static void Inutilizar(XmlElement pedido, XmlElement resultado)
        {
            XmlElement infPed = Filho(pedido, "infInut");
            string nProt = NovoNumero();

            XmlElement ret = Raiz(resultado, "retInutNFe", pedido);
            XmlElement inf = Novo(ret, "infInut");
            Novo(inf, "tpAmb", TpAmb(pedido));
            Novo(inf, "verAplic", VERAPLIC);
            // Any range is homologated, with no check against numbers already used or already made
            // unusable, unlike the real service, which checks the request before it homologates.
            Novo(inf, "cStat", "102");
            Novo(inf, "xMotivo", "Inutilizacao de numero homologado");
            foreach (string nome in new[] { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" })
            {
                Novo(inf, nome, Valor(infPed, nome) ?? "");
            }
            Novo(inf, "dhRecbto", Agora());
            Novo(inf, "nProt", nProt);
        }

        static void Cancelar(XmlElement pedido, XmlElement resultado)
        {
            XmlElement infPed = Filho(pedido, "infCanc");
            string chave = Valor(infPed, "chNFe") ?? "";
            bool conhecida = Conhecida(chave);

            XmlElement ret = Raiz(resultado, "retCancNFe", pedido);
            XmlElement inf = Novo(ret, "infCanc");
            Novo(inf, "tpAmb", TpAmb(pedido));
            Novo(inf, "verAplic", VERAPLIC);
            // A known key is always cancelled (101), and the request's protocol number and
            // deadline are ignored. The real service refuses a cancellation whose protocol does
            // not match the authorisation.
            Novo(inf, "cStat", conhecida ? "101" : "217");
            Novo(inf, "xMotivo", conhecida ? "Cancelamento de NF-e homologado" : NAO_CONSTA);
            Novo(inf, "cUF", UFdaChave(chave));
            Novo(inf, "chNFe", chave);
            Novo(inf, "dhRecbto", Agora());
            if (conhecida)
            {
                Novo(inf, "nProt", NovoNumero());
                Gravar(Caminho("canc", chave), ret.OuterXml);
            }
        }

        static void RegistrarEventos(XmlElement pedido, XmlElement resultado)
        {
            List<XmlElement> eventos = Filhos(pedido, "evento");
            XmlElement primeiro = eventos.Count > 0 ? Filho(eventos[0], "infEvento") : null;
            string tpAmbLote = primeiro == null ? TpAmb(pedido) : TpAmb(primeiro);

            XmlElement ret = Raiz(resultado, "retEnvEvento", pedido);
            Novo(ret, "idLote", Valor(pedido, "idLote") ?? "");
            Novo(ret, "tpAmb", tpAmbLote);
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cOrgao", primeiro == null ? "91" : Valor(primeiro, "cOrgao") ?? "91");
            // The schema takes a correction text of 15 characters at least; a lot that breaks it is
            // refused whole, with no retEvento.
            bool schemaOk = eventos.TrueForAll(e =>
            {
                string correcao = Valor(Filho(Filho(e, "infEvento"), "detEvento"), "xCorrecao");
                return correcao == null || correcao.Length >= 15;
            });
            Novo(ret, "cStat", schemaOk ? "128" : "215");
            Novo(ret, "xMotivo", schemaOk ? "Lote de Evento Processado" : "Rejeicao: Falha no Schema XML");
            foreach (XmlElement evento in schemaOk ? eventos : new List<XmlElement>())
            {
                XmlElement infPed = Filho(evento, "infEvento");
                string chave = Valor(infPed, "chNFe") ?? "";
                string tpEvento = Valor(infPed, "tpEvento") ?? "";
                bool conhecida = Conhecida(chave);

                XmlElement retEvento = Novo(ret, "retEvento");
                string versao = evento.GetAttribute("versao");
                retEvento.SetAttribute("versao", versao == "" ? "1.00" : versao);
                XmlElement inf = Novo(retEvento, "infEvento");
                Novo(inf, "tpAmb", TpAmb(infPed));
                Novo(inf, "verAplic", VERAPLIC);
                Novo(inf, "cOrgao", Valor(infPed, "cOrgao") ?? "91");
                Novo(inf, "cStat", conhecida ? "135" : "217");
                Novo(inf, "xMotivo", conhecida ? "Evento registrado e vinculado a NF-e" : NAO_CONSTA);
                Novo(inf, "chNFe", chave);
                Novo(inf, "tpEvento", tpEvento);
                XmlElement det = Filho(infPed, "detEvento");
                Novo(inf, "xEvento", det == null ? "" : Valor(det, "descEvento") ?? "");
                Novo(inf, "nSeqEvento", Valor(infPed, "nSeqEvento") ?? "1");
                Novo(inf, "dhRegEvento", Agora());
                if (!conhecida)
                {
                    continue;
                }
                // An event on a known key is always registered (135), with no check of its
                // sequence number, protocol or deadline.
                Novo(inf, "nProt", NovoNumero());
                if (tpEvento == "110111")
                {
                    Gravar(Caminho("canc", chave), "<procEventoNFe versao=\"1.00\" xmlns=\"" + NS + "\">" + evento.OuterXml + retEvento.OuterXml + "</procEventoNFe>");
                }
                else if (tpEvento.StartsWith("2102"))
                {
                    // cSitConf: 1 confirmacao, 2 desconhecimento, 3 operacao nao realizada, 4 ciencia.
                    Gravar(Caminho("manif", chave), (Array.IndexOf(new[] { "210200", "210220", "210240", "210210" }, tpEvento) + 1).ToString());
                }
            }
        }

        static void ConsultarCadastro(XmlElement pedido, XmlElement resultado)
        {
            XmlElement infPed = Filho(pedido, "infCons");
            string uf = Valor(infPed, "UF") ?? "";
            string cnpj = Valor(infPed, "CNPJ") ?? "";
            string cUF;
            codigosUF.TryGetValue(uf.ToUpperInvariant(), out cUF);
            // The emitter or destinatario of the last NF-e received that names the CNPJ.
            List<Documento> docs = DocumentosDe(cnpj, false);
            XmlElement quem = null;
            if (docs.Count > 0)
            {
                quem = Filho(docs[docs.Count - 1].Inf, "emit");
                quem = Valor(quem, "CNPJ") == cnpj ? quem : Filho(docs[docs.Count - 1].Inf, "dest");
            }

            XmlElement ret = Raiz(resultado, "retConsCad", pedido);
            XmlElement inf = Novo(ret, "infCons");
            Novo(inf, "verAplic", VERAPLIC);
            Novo(inf, "cStat", quem != null ? "111" : "259");
            Novo(inf, "xMotivo", quem != null ? "Consulta cadastro com uma ocorrencia" : "Rejeicao: CNPJ da consulta nao cadastrado como contribuinte na UF");
            Novo(inf, "UF", uf);
            Novo(inf, "CNPJ", cnpj);
            Novo(inf, "dhCons", Agora());
            Novo(inf, "cUF", cUF ?? "");
            if (quem == null)
            {
                return;
            }
            XmlElement cad = Novo(inf, "infCad");
            if (Valor(quem, "IE") != null)
            {
                Novo(cad, "IE", Valor(quem, "IE"));
            }
            Novo(cad, "CNPJ", cnpj);
            Novo(cad, "UF", Valor(Filho(quem, quem.LocalName == "emit" ? "enderEmit" : "enderDest"), "UF"));
            Novo(cad, "cSit", "1");
            Novo(cad, "xNome", Valor(quem, "xNome"));
        }

        static void Distribuir(XmlElement pedido, XmlElement resultado)
        {
            string quem = Valor(pedido, "CNPJ") ?? Valor(pedido, "CPF") ?? "";
            List<Documento> docs = DocumentosDe(quem, false);
            long maxNSU = docs.Count > 0 ? docs[docs.Count - 1].NSU : 0;
            List<Documento> achados = new List<Documento>();
            long ultNSU = 0;
            XmlElement dist = Filho(pedido, "distNSU");
            XmlElement cons = Filho(pedido, "consNSU");
            if (dist != null)
            {
                long.TryParse(Valor(dist, "ultNSU"), out ultNSU);
                foreach (Documento d in docs)
                {
                    if (d.NSU > ultNSU && achados.Count < 50)
                    {
                        achados.Add(d);
                    }
                }
                if (achados.Count > 0)
                {
                    ultNSU = achados[achados.Count - 1].NSU;
                }
            }
            else if (cons != null)
            {
                long nsu;
                long.TryParse(Valor(cons, "NSU"), out nsu);
                foreach (Documento d in docs)
                {
                    if (d.NSU == nsu)
                    {
                        achados.Add(d);
                        break;
                    }
                }
                ultNSU = achados.Count > 0 ? achados[0].NSU : Math.Max(nsu, 0);
            }

            XmlElement ret = Raiz(resultado, "retDistDFeInt", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", achados.Count > 0 ? "138" : "137");
            Novo(ret, "xMotivo", achados.Count > 0 ? "Documento localizado" : "Nenhum documento localizado");
            Novo(ret, "dhResp", Agora());
            Novo(ret, "ultNSU", ultNSU.ToString("D15"));
            Novo(ret, "maxNSU", maxNSU.ToString("D15"));
            if (achados.Count > 0)
            {
                XmlElement lote = Novo(ret, "loteDistDFeInt");
                foreach (Documento d in achados)
                {
                    XmlDocument proc = Carregar("<nfeProc versao=\"" + d.Inf.GetAttribute("versao") + "\" xmlns=\"" + NS + "\">" + Ler(Caminho("nfe", d.Chave + ".xml")) + "</nfeProc>");
                    ProtNFe(proc.DocumentElement, d.Inf.GetAttribute("versao"), TpAmb(pedido), d.Chave);
                    XmlElement zip = Novo(lote, "docZip", Gzip64(proc.OuterXml));
                    zip.SetAttribute("NSU", d.NSU.ToString("D15"));
                    // The schema attribute is the same fixed name whatever versao the stored NF-e
                    // carries. The real service names the schema of the document's own version.
                    zip.SetAttribute("schema", "procNFe_v3.10.xsd");
                }
            }
        }

        static void ConsultarDestinatario(XmlElement pedido, XmlElement resultado)
        {
            string cnpj = Valor(pedido, "CNPJ") ?? "";
            string indNFe = Valor(pedido, "indNFe");
            bool semProprias = Valor(pedido, "indEmi") == "1";
            long ultNSU;
            long.TryParse(Valor(pedido, "ultNSU"), out ultNSU);
            List<Documento> achados = new List<Documento>();
            bool mais = false;
            foreach (Documento d in DocumentosDe(cnpj, true))
            {
                string conf = Ler(Caminho("manif", d.Chave)) ?? "0";
                string emitente = Valor(Filho(d.Inf, "emit"), "CNPJ") ?? "";
                if (d.NSU <= ultNSU || (indNFe == "1" && "123".Contains(conf)) || (indNFe == "2" && conf != "0")
                    || (semProprias && cnpj.Length >= 8 && emitente.StartsWith(cnpj.Substring(0, 8))))
                {
                    continue;
                }
                mais = achados.Count == 50;
                if (mais)
                {
                    break;
                }
                achados.Add(d);
            }
            if (achados.Count > 0)
            {
                ultNSU = achados[achados.Count - 1].NSU;
            }

            XmlElement ret = Raiz(resultado, "retConsNFeDest", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", achados.Count > 0 ? "138" : "137");
            Novo(ret, "xMotivo", achados.Count > 0 ? "Documento localizado para o destinatario" : "Nenhum documento localizado para o destinatario");
            Novo(ret, "dhResp", Agora());
            Novo(ret, "indCont", mais ? "1" : "0");
            Novo(ret, "ultNSU", ultNSU.ToString("D15"));
            foreach (Documento d in achados)
            {
                string dhEmi = Valor(d.Ide, "dhEmi") ?? Valor(d.Ide, "dEmi") ?? "";
                XmlElement total = Filho(d.Inf, "total");
                XmlElement res = Novo(Novo(ret, "ret"), "resNFe");
                res.SetAttribute("NSU", d.NSU.ToString("D15"));
                Novo(res, "chNFe", d.Chave);
                XmlElement emit = Filho(d.Inf, "emit");
                Novo(res, "CNPJ", Valor(emit, "CNPJ") ?? "");
                Novo(res, "xNome", Valor(emit, "xNome") ?? "");
                Novo(res, "dEmi", dhEmi.Length >= 10 ? dhEmi.Substring(0, 10) : dhEmi);
                Novo(res, "tpNF", Valor(d.Ide, "tpNF") ?? "1");
                Novo(res, "vNF", total == null ? "0.00" : Valor(Filho(total, "ICMSTot"), "vNF") ?? "0.00");
                Novo(res, "dhRecbto", Autorizar(d.Chave)[1]);
                Novo(res, "cSitNFe", File.Exists(Caminho("canc", d.Chave)) ? "3" : "1");
                Novo(res, "cSitConf", Ler(Caminho("manif", d.Chave)) ?? "0");
            }
        }

        static void Baixar(XmlElement pedido, XmlElement resultado)
        {
            XmlElement ret = Raiz(resultado, "retDownloadNFe", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            Novo(ret, "cStat", "139");
            Novo(ret, "xMotivo", "Pedido de Download processado");
            Novo(ret, "dhResp", Agora());
            foreach (XmlElement ch in Filhos(pedido, "chNFe"))
            {
                string chave = ch.InnerText.Trim();
                string xml = Numerico(chave) ? Ler(Caminho("nfe", chave + ".xml")) : null;
                XmlElement retNFe = Novo(ret, "retNFe");
                Novo(retNFe, "chNFe", chave);
                Novo(retNFe, "cStat", xml == null ? "217" : "140");
                Novo(retNFe, "xMotivo", xml == null ? NAO_CONSTA : "Download disponibilizado");
                if (xml != null)
                {
                    Novo(retNFe, "procNFe").AppendChild(Importar(ret, xml));
                }
            }
        }

        static void ReceberDPEC(XmlElement pedido, XmlElement resultado)
        {
            string nReg = NovoNumero();
            string dh = Agora();
            Gravar(Caminho("dpec", nReg + ".txt"), dh + "\n");
            Gravar(Caminho("dpec", nReg + ".xml"), pedido.OuterXml);
            XmlElement infPed = Filho(pedido, "infDPEC");
            foreach (XmlElement res in Filhos(infPed, "resNFe"))
            {
                string chave = Valor(res, "chNFe") ?? "";
                Gravar(Caminho("dpec", "chave", Seguro(chave) + ".txt"), nReg + "\n");
            }

            XmlElement ret = Raiz(resultado, "retDPEC", pedido);
            XmlElement inf = Novo(ret, "infDPECReg");
            Novo(inf, "tpAmb", TpAmb(pedido));
            Novo(inf, "verAplic", VERAPLIC);
            Novo(inf, "cStat", "124");
            Novo(inf, "xMotivo", "DPEC recebido pelo Sistema de Contingencia Eletronica");
            Novo(inf, "dhRegDPEC", dh);
            Novo(inf, "nRegDPEC", nReg);
            inf.AppendChild(inf.OwnerDocument.ImportNode(pedido, true));
        }

        static void ConsultarDPEC(XmlElement pedido, XmlElement resultado)
        {
            string porReg = Valor(pedido, "nRegDPEC");
            string chave = Valor(pedido, "chNFe") ?? "";
            string nReg = porReg;
            if (porReg == null)
            {
                string s = Numerico(chave) ? Ler(Caminho("dpec", "chave", chave + ".txt")) : null;
                nReg = s == null ? null : s.Trim();
            }
            string xml = nReg != null && Numerico(nReg) ? Ler(Caminho("dpec", nReg + ".xml")) : null;

            XmlElement ret = Raiz(resultado, "retConsDPEC", pedido);
            Novo(ret, "tpAmb", TpAmb(pedido));
            Novo(ret, "verAplic", VERAPLIC);
            if (xml == null)
            {
                Novo(ret, "cStat", porReg != null ? "126" : "127");
                Novo(ret, "xMotivo", porReg != null
                    ? "Inexiste DPEC para o numero de registro de DPEC informado"
                    : "Inexiste DPEC para a chave de acesso da NF-e informada");
                return;
            }
            Novo(ret, "cStat", "125");
            Novo(ret, "xMotivo", "DPEC localizado");
            Novo(ret, "nRegDPEC", nReg);
            Novo(ret, "dhRegDPEC", (Ler(Caminho("dpec", nReg + ".txt")) ?? "").Trim());
            ret.AppendChild(Importar(ret, xml));
        }

        // ---------------------------------------------------------------- state

        class Documento
        {
            public long NSU;
            public string Chave;
            public XmlElement Inf;
            public XmlElement Ide;
        }

        // Stored NFe in the order received (NSU = line of nsu.txt) that name the given
        // CNPJ/CPF as emitter or receiver (only receiver when soDestino).
        static List<Documento> DocumentosDe(string quem, bool soDestino)
        {
            List<Documento> docs = new List<Documento>();
            string[] chaves = Linhas(Ler(Caminho("nsu.txt")) ?? "");
            for (int i = 0; i < chaves.Length; i++)
            {
                string xml = Ler(Caminho("nfe", chaves[i] + ".xml"));
                if (xml == null || quem == "")
                {
                    continue;
                }
                XmlDocument doc = Carregar(xml);
                XmlElement inf = Filho(doc.DocumentElement, "infNFe");
                if (inf == null)
                {
                    continue;
                }
                XmlElement emit = Filho(inf, "emit");
                XmlElement dest = Filho(inf, "dest");
                bool doEmitente = !soDestino && Valor(emit, "CNPJ") == quem;
                bool doDestino = Valor(dest, "CNPJ") == quem || Valor(dest, "CPF") == quem;
                if (doEmitente || doDestino)
                {
                    docs.Add(new Documento { NSU = i + 1, Chave = chaves[i], Inf = inf, Ide = Filho(inf, "ide") });
                }
            }
            return docs;
        }

        static bool Conhecida(string chave)
        {
            return Numerico(chave) && (File.Exists(Caminho("nfe", chave + ".xml")) || File.Exists(Caminho("prot", chave + ".txt")));
        }

        // nProt and dhRecbto of the key's authorisation, given the first time it is asked for.
        static string[] Autorizar(string chave)
        {
            string arquivo = Caminho("prot", chave + ".txt");
            string s = Ler(arquivo);
            if (s != null)
            {
                return Linhas(s);
            }
            string[] prot = { NovoNumero(), Agora() };
            Gravar(arquivo, prot[0] + "\n" + prot[1] + "\n");
            return prot;
        }

        static void ProtNFe(XmlElement pai, string versao, string tpAmb, string chave)
        {
            string[] prot = Autorizar(chave);
            XmlElement p = Novo(pai, "protNFe");
            p.SetAttribute("versao", versao);
            XmlElement inf = Novo(p, "infProt");
            inf.SetAttribute("Id", "ID" + prot[0]);
            Novo(inf, "tpAmb", tpAmb);
            Novo(inf, "verAplic", VERAPLIC);
            Novo(inf, "chNFe", chave);
            Novo(inf, "dhRecbto", prot[1]);
            Novo(inf, "nProt", prot[0]);
            string xml = Ler(Caminho("nfe", chave + ".xml"));
            if (xml != null)
            {
                XmlNodeList digest = Carregar(xml).GetElementsByTagName("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                if (digest.Count > 0)
                {
                    Novo(inf, "digVal", digest[0].InnerText.Trim());
                }
            }
            Novo(inf, "cStat", "100");
            Novo(inf, "xMotivo", "Autorizado o uso da NF-e");
        }

        // New 15-digit number (nRec, nProt, nRegDPEC), unique for the data folder.
        static string NovoNumero()
        {
            string arquivo = Caminho("contador.txt");
            long n;
            if (!long.TryParse((Ler(arquivo) ?? "").Trim(), out n))
            {
                n = 100000000000000;
            }
            n++;
            Gravar(arquivo, n + "\n");
            return n.ToString("D15");
        }

        static string Caminho(params string[] partes)
        {
            string[] todas = new string[partes.Length + 1];
            todas[0] = dados;
            Array.Copy(partes, 0, todas, 1, partes.Length);
            return Path.Combine(todas);
        }

        static string Ler(string arquivo)
        {
            return File.Exists(arquivo) ? File.ReadAllText(arquivo, Encoding.UTF8) : null;
        }

        static void Gravar(string arquivo, string texto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, texto, new UTF8Encoding(false));
        }

        static string[] Linhas(string texto)
        {
            return texto.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static bool Numerico(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        // For names of files built from request values that were not checked.
        static string Seguro(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
            }
            return sb.Length == 0 ? "_" : sb.ToString();
        }

        static string Gzip64(string texto)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(texto);
                    gz.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // ---------------------------------------------------------------- XML

        static XmlDocument Carregar(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc;
        }

        static XmlNode Importar(XmlNode destino, string xml)
        {
            return destino.OwnerDocument.ImportNode(Carregar(xml).DocumentElement, true);
        }

        static XmlElement Raiz(XmlElement resultado, string nome, XmlElement pedido)
        {
            XmlElement ret = Novo(resultado, nome);
            ret.SetAttribute("versao", Versao(pedido));
            return ret;
        }

        static XmlElement Novo(XmlNode pai, string nome, string texto = null)
        {
            XmlElement e = pai.OwnerDocument.CreateElement(nome, NS);
            if (texto != null)
            {
                e.InnerText = texto;
            }
            pai.AppendChild(e);
            return e;
        }

        static string Versao(XmlElement pedido)
        {
            return pedido.GetAttribute("versao");
        }

        static string TpAmb(XmlElement no)
        {
            XmlNodeList lista = no.GetElementsByTagName("tpAmb", NS);
            return lista.Count > 0 ? lista[0].InnerText.Trim() : "2";
        }

        static string UFdaChave(string chave)
        {
            return chave.Length >= 2 ? chave.Substring(0, 2) : "";
        }

        static XmlElement PrimeiroFilho(XmlNode no)
        {
            foreach (XmlNode n in no.ChildNodes)
            {
                if (n is XmlElement)
                {
                    return (XmlElement)n;
                }
            }
            return null;
        }

        static XmlElement Filho(XmlNode no, string nome)
        {
            if (no == null)
            {
                return null;
            }
            foreach (XmlNode n in no.ChildNodes)
            {
                if (n is XmlElement && n.LocalName == nome)
                {
                    return (XmlElement)n;
                }
            }
            return null;
        }

        static List<XmlElement> Filhos(XmlNode no, string nome)
        {
            List<XmlElement> lista = new List<XmlElement>();
            foreach (XmlNode n in no.ChildNodes)
            {
                if (n is XmlElement && n.LocalName == nome)
                {
                    lista.Add((XmlElement)n);
                }
            }
            return lista;
        }

        static string Valor(XmlNode no, string nome)
        {
            XmlElement e = Filho(no, nome);
            return e == null ? null : e.InnerText.Trim();
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }
    }
}
