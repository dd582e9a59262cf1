/*
 * Runs each nfecsharp web-service call end to end against the endpoints the fixture configures. It
 * checks both the returned text and the files each call leaves under the working folder. Most
 * calls go through Sem, which fails the test if any dialog appeared. Autorizada chains signing,
 * lot building, authorisation and receipt lookup to give later steps a key and a protocol. Replies
 * follow a code, a hyphen and a message, often ending in '#' and a 15-digit number. Tests that
 * change settings restore them with Configurar in a finally block.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using BACKUP_ARQUIVOS_DALSAFEN;
using nfec;
using Xunit;

namespace Testes
{
    [Collection("nfec")]
    public class WebServicesTestes
    {
        /// <summary>
        /// A well-formed key for a note never sent, used to get the not-found replies.
        /// </summary>
        private const string Desconhecida = "35240399888777000166550010000000011000000011";
        private const string DhEvento = "2024-03-20T10:00:00-03:00";
        /// <summary>
        /// Shared by every test here and raised with Interlocked, so each lot built gets a fresh
        /// number, the first being 501.
        /// </summary>
        private static int numeroLote = 500;
        private readonly Ambiente ambiente;

        public WebServicesTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void StatusDoServicoEmOperacao()
        {
            Assert.StartsWith("107-", Sem(() => new nfecsharp().NfeStatusServico()));
            // The reply is saved under the UF code 35.
            Assert.True(File.Exists(Arquivo("nfe/retornos/35-sta.xml")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoteRecebidoMudaDePastaEOReciboDaOProtocolo(bool autorizacao)
        {
            nfecsharp nfe = new nfecsharp();
            // Each case needs its own lot number, or two lots would share one file name.
            int n = Interlocked.Increment(ref numeroLote);
            string lote = Sem(() => nfe.GerarLote(Assinado(ambiente.GeraNFe(true)), n));
            string recibo = Sem(() => autorizacao ? nfe.NfeAutorizacao(lote) : nfe.NfeRecepcao(lote));
            // The receipt reply is 103, a message, '#' and the 15-digit receipt number captured
            // here.
            Match m = Regex.Match(recibo, "^103-.*#(\\d{15})$");
            Assert.True(m.Success, recibo);
            string nRec = m.Groups[1].Value;
            // On success the lot leaves nfe/lotes for transmitidos with nRec in its name; D12 pads
            // the number, so 501 becomes 000000000501.
            Assert.False(File.Exists(lote));
            Assert.True(File.Exists(Arquivo(string.Format("nfe/lotes/transmitidos/{0:D12}-env-lot-nRec{1}.xml", n, nRec))));
            // The same receipt, asked through the matching query, gives code 100 and the protocol.
            Assert.Matches("^100-Autorizado o uso da NF-e#\\d{15}$", Sem(() => autorizacao ? nfe.NfeRetAutorizacao(nRec) : nfe.NfeRetRecepcao(nRec)));
        }

        [Fact]
        public void ConsultaDaAutorizadaEDaDesconhecida()
        {
            string[] nfe = Autorizada();
            // The query returns the protocol that authorisation gave and saves the situation as
            // the key plus -sit.xml.
            Assert.Equal("100-Autorizado o uso da NF-e#" + nfe[1], Sem(() => new nfecsharp().NfeConsulta(nfe[0])));
            Assert.True(File.Exists(Arquivo("nfe/retornos/" + nfe[0] + "-sit.xml")));
            Assert.StartsWith("217-", Sem(() => new nfecsharp().NfeConsulta(Desconhecida)));
        }

        [Fact]
        public void DistribuicaoNFeJuntaONFeEOProtocolo()
        {
            string[] nfe = Autorizada();
            // The query must come first, since distribution builds the nfeProc from the saved
            // situation file.
            Sem(() => new nfecsharp().NfeConsulta(nfe[0]));
            string caminho = Sem(() => new nfecsharp().DistribuicaoNFe(nfe[0]));
            // Backslashes in the returned path become slashes so it compares with the path from
            // Arquivo.
            Assert.Equal(Arquivo("nfe/arquivos/procNFe/202403/" + nfe[0] + "-procNFe.xml"), caminho.Replace('\\', '/'));
            XmlElement proc = Carregar(caminho).DocumentElement;
            Assert.Equal("nfeProc", proc.Name);
            Assert.Equal("NFe" + nfe[0], proc["NFe"]["infNFe"].GetAttribute("Id"));
            // The nfeProc joins the signed NFe with the protocol that authorisation gave.
            Assert.Equal(nfe[1], proc["protNFe"]["infProt"]["nProt"].InnerText);
        }

        [Fact]
        public void DistribuicaoNFeSemASituacaoAvisaENaoGera()
        {
            // Substring(3) drops the NFe prefix, leaving the 44-digit key.
            string chave = ambiente.GeraNFe(true).Substring(3);
            string caminho = null;
            var dialogos = Ambiente.Dialogos(() => caminho = new nfecsharp().DistribuicaoNFe(chave));
            // Without the situation file the call returns an empty string, shows one dialog and
            // writes nothing.
            Assert.Equal("", caminho);
            Assert.StartsWith("Distribuição NF-e: Arquivo referente a Situação Atual da NF-e não foi localizado.", Assert.Single(dialogos));
            Assert.False(File.Exists(Arquivo("nfe/arquivos/procNFe/202403/" + chave + "-procNFe.xml")));
        }

        [Fact]
        public void InutilizacaoHomologadaEJustificativaCurtaNaoEnviada()
        {
            Assert.Matches("^102-.*#\\d{15}$", Sem(() => new nfecsharp().NfeInutilizacao("2024", "10", "20", "Numeracao pulada por falha")));
            // Curta demais has 12 characters, below the 15 required, so the call returns this text
            // without sending.
            Assert.Equal("A justificativa deve ter no mínimo 15 caracteres.", Sem(() => new nfecsharp().NfeInutilizacao("2024", "30", "40", "Curta demais")));
            // Numbers 30 and 40 appear padded to nine digits each in request file names; finding
            // none shows no request was written.
            Assert.Empty(Directory.GetFiles(Arquivo("nfe/arquivos"), "*000000030000000040-ped-inu*", SearchOption.AllDirectories));
        }

        [Fact]
        public void CancelamentoHomologadoApareceNaConsulta()
        {
            string[] nfe = Autorizada();
            Assert.StartsWith("101-", Sem(() => new nfecsharp().NfeCancelamento(nfe[0], nfe[1], "Venda desfeita pelo cliente")));
            // After cancelling, the query reports 101 and distribution is refused with a message
            // and one dialog.
            Assert.StartsWith("101-", Sem(() => new nfecsharp().NfeConsulta(nfe[0])));
            string retorno = null;
            var dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().DistribuicaoNFe(nfe[0]));
            Assert.StartsWith("Arquivo de Distribuição não autorizado.", retorno);
            Assert.Single(dialogos);
            Assert.False(File.Exists(Arquivo("nfe/arquivos/procNFe/202403/" + nfe[0] + "-procNFe.xml")));
        }

        [Fact]
        public void CancelamentoPorEventoGuardaOProcesso()
        {
            string[] nfe = Autorizada();
            string retorno = Sem(() => new nfecsharp().NfeCancelamentoEvento("1", nfe[0], "1", nfe[1], "Venda desfeita pelo cliente"));
            // The reply names the key and ends with the event's 15-digit protocol.
            Assert.Matches("^ ## Evento registrado e vinculado a NFe: " + nfe[0] + "\r\nNº do Protocolo: \\d{15}$", retorno);
            XmlElement proc = Carregar(Arquivo("nfe/arquivos/procNFe/202403/Cancelamento-" + nfe[0] + "-procEventoNfe.xml")).DocumentElement;
            // The event carries the authorisation protocol, while the reply part carries the new
            // event protocol.
            Assert.Equal(nfe[1], proc["evento"]["infEvento"]["detEvento"]["nProt"].InnerText);
            Assert.Equal(retorno.Substring(retorno.Length - 15), proc["retEvento"]["infEvento"]["nProt"].InnerText);
            // Cancelling the unknown key returns a failure text rather than showing a dialog.
            Assert.StartsWith("Falha no cancelamento.", Sem(() => new nfecsharp().NfeCancelamentoEvento("2", Desconhecida, "1", "135240000000001", "Cancelamento de nota que nao existe")));
        }

        [Fact]
        public void CartaDeCorrecaoGuardaOProcesso()
        {
            string chave = Autorizada()[0];
            string retorno = Sem(() => new nfecsharp().GeraCCe(chave, "1", "110110", DhEvento, "Corrige o endereco do destinatario"));
            Assert.Matches("^Envio concluído\\.\r\nMotivo: Evento registrado e vinculado a NF-e\r\nProtocolo: \\d{15}$", retorno);
            // The process file is named after event type 110110 and the key.
            XmlElement proc = Carregar(Arquivo("nfe/arquivos/procNFe/202403/110110-" + chave + "-procEventoNfe.xml")).DocumentElement;
            Assert.Equal("Corrige o endereco do destinatario", proc["evento"]["infEvento"]["detEvento"]["xCorrecao"].InnerText);
            Assert.Equal(retorno.Substring(retorno.Length - 15), proc["retEvento"]["infEvento"]["nProt"].InnerText);
            // A rejection returns the failure line followed by the reason from the reply.
            Assert.Equal("Falha no Envio da Carta de Correção.\r\nMotivo: Rejeicao: Falha no Schema XML", Sem(() => new nfecsharp().GeraCCe(chave, "2", "110110", DhEvento, "Corrige")));
        }

        [Fact]
        public void ManifestacaoRegistrada()
        {
            string chave = Autorizada()[0];
            // The manifestation reply is 135 with a 15-digit protocol.
            Assert.Matches("^135-.*#\\d{15}$", Sem(() => new nfecsharp().GeraManifestacao(chave, "1", "210200", DhEvento, "")));
        }

        [Fact]
        public void ConsultaCadastroDevolveOCadastroPedido()
        {
            Autorizada();
            // The UF is passed in lower case, while the reply carries SP.
            XmlElement ret = Xml(Sem(() => new nfecsharp().NfeConsultaCadastro("sp", Ambiente.CNPJ)));
            Assert.Equal("111", ret["infCons"]["cStat"].InnerText);
            Assert.Equal("SP", ret["infCons"]["UF"].InnerText);
            Assert.Equal("Emitente Teste", ret["infCons"]["infCad"]["xNome"].InnerText);
            Assert.Equal("123456789", ret["infCons"]["infCad"]["IE"].InnerText);
            Assert.True(File.Exists(Arquivo("nfe/retornos/" + Ambiente.CNPJ + "-cad.xml")));
            ret = Xml(Sem(() => new nfecsharp().NfeConsultaCadastro("SP", "99999999000191")));
            // An unknown CNPJ gets 259 and no infCad element.
            Assert.Equal("259", ret["infCons"]["cStat"].InnerText);
            Assert.Null(ret["infCons"]["infCad"]);
        }

        [Fact]
        public void DistribuicaoDFePorNSUEAposOUltimo()
        {
            Autorizada();
            XmlElement ret = Xml(Sem(() => new nfecsharp().DistribuicaoDFe("123", Ambiente.CNPJ, "35", false)));
            // With false as last argument the saved request holds consNSU, and the NSU 123 is
            // padded to 15 digits.
            Assert.Equal("000000000000123", Carregar(Arquivo("nfe/arquivos/DistribuicaoDFe.xml")).DocumentElement["consNSU"]["NSU"].InnerText);
            Assert.Equal("retDistDFeInt", ret.Name);
            Assert.Equal("137", ret["cStat"].InnerText);
            ret = Xml(Sem(() => new nfecsharp().DistribuicaoDFe("0", Ambiente.CNPJ, "35", true)));
            Assert.Equal("138", ret["cStat"].InnerText);
            // The second reply is 138 and carries a non-empty zipped document.
            Assert.NotEmpty(ret["loteDistDFeInt"]["docZip"].InnerText);
        }

        [Fact]
        public void ConsultaDestDevolveAResposta()
        {
            XmlElement ret = Xml(Sem(() => new nfecsharp().ConsultaDest("0", "0", "0")));
            Assert.Equal("retConsNFeDest", ret.Name);
            // The saved request carries the fixture CNPJ, and the reply is kept as a file too.
            Assert.Equal(Ambiente.CNPJ, Carregar(Arquivo("nfe/arquivos/ConsultaDest.xml")).DocumentElement["CNPJ"].InnerText);
            Assert.True(File.Exists(Arquivo("nfe/retornos/ret-ConsultaDest.xml")));
        }

        [Fact]
        public void DownloadGuardaONFeOuDaOMotivo()
        {
            string chave = Autorizada()[0];
            string caminho = Sem(() => new nfecsharp().DonwloadNFe(chave, ""));
            Assert.Equal(Arquivo("nfe/arquivos/DownloadNFe/" + chave + ".xml"), caminho.Replace('\\', '/'));
            Assert.Equal("NFe" + chave, ((XmlElement)Carregar(caminho).GetElementsByTagName("infNFe")[0]).GetAttribute("Id"));
            // For the unknown key only the status code comes back, not a path.
            Assert.Equal("217", Sem(() => new nfecsharp().DonwloadNFe(Desconhecida, "")));
        }

        [Fact]
        public void DPECRecebidoEConsultado()
        {
            nfecsharp nfe = new nfecsharp();
            int n = Interlocked.Increment(ref numeroLote);
            string lote = Sem(() => nfe.GerarLote(Assinado(ambiente.GeraNFe(true)), n));
            Assert.Equal("DPEC gerado com sucesso.", Sem(() => nfe.GeraDPEC(lote)));
            // As the host passes it: RecepcaoDPEC takes the name after the last backslash.
            string dpec = ambiente.Pasta + string.Format("\\nfe\\arquivos\\{0:D12}-env-dpec.xml", n);
            string retorno = Sem(() => nfe.RecepcaoDPEC(dpec));
            Match m = Regex.Match(retorno, "^124-.*#(\\d{15})$");
            Assert.True(m.Success, retorno);
            // Once received, the DPEC file leaves nfe/arquivos and exactly one file for this lot
            // number is in transmitidos.
            Assert.False(File.Exists(dpec));
            Assert.Single(Directory.GetFiles(Arquivo("nfe/lotes/transmitidos"), string.Format("{0:D12}-env-dpe*", n)));
            // The 15-digit number from the reception reply is the argument of the DPEC query,
            // which answers 125.
            Assert.StartsWith("125-", Sem(() => nfe.DPECConsulta(m.Groups[1].Value)));
        }

        [Fact]
        public void ReciboDesconhecidoDaOMotivoDoLote()
        {
            Assert.Equal("106-Lote nao localizado", Sem(() => new nfecsharp().NfeRetAutorizacao("999999999999999")));
        }

        [Fact]
        public void LoteRecusadoFicaEDaErro94()
        {
            string lote = Arquivo("nfe/lotes/000000000999-env-lot.xml");
            // A lot with no NFe in it, built only to be turned down.
            File.WriteAllText(lote, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"3.10\"><idLote>000000000999</idLote><indSinc>0</indSinc></enviNFe>");
            string retorno = null;
            var dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().NfeAutorizacao(lote));
            Assert.Equal("Erro 94", retorno);
            Assert.StartsWith("NF-e: Erro 94 - NFeAutorização.", Assert.Single(dialogos));
            // A refused lot stays in nfe/lotes instead of moving to transmitidos.
            Assert.True(File.Exists(lote));
        }

        [Fact]
        public void ServicoForaDoArDaErro93()
        {
            try
            {
                // Pointing the query at port 1 on the loopback address leaves no service to
                // answer, which yields Erro 93 and one dialog.
                RegistroWindows.GravarValorDaChave("nfe", "NfeConsultaProtocolo", "http://127.0.0.1:1/x");
                string retorno = null;
                var dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().NfeConsulta(Desconhecida));
                Assert.Equal("Erro 93", retorno);
                Assert.StartsWith("NF-e: Erro 93 - NFeConsulta.", Assert.Single(dialogos));
            }
            finally
            {
                ambiente.Configurar();
            }
        }

        [Fact]
        public void TraceMostraProxyCertificadoEnvioERetorno()
        {
            try
            {
                RegistroWindows.GravarValorDaChave("nfe", "AtivaTrace", "1");
                foreach (string[] valor in new[] { new[] { "Host", "127.0.0.1" }, new[] { "Porta", "3128" }, new[] { "Usuario", "u" }, new[] { "Senha", "segredo" } })
                    RegistroWindows.GravarValorDaChave("nfe\\proxy", valor[0], valor[1]);
                string retorno = null;
                var dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().NfeStatusServico());
                // .NET never sends loopback addresses through a proxy, so the call itself succeeds.
                Assert.StartsWith("107-", retorno);
                // With trace on, one call shows four dialogs in order: proxy with the password
                // masked, certificate, message sent and message received.
                Assert.Equal(4, dialogos.Count);
                Assert.Equal("Proxy: uri: http://127.0.0.1:3128\r\nUsuario: u\r\nSenha: ********", dialogos[0]);
                Assert.StartsWith("Certificado: Certificado: CN=NFEC-TESTES", dialogos[1]);
                Assert.StartsWith("Envio de Msg - NfeStatusServico2: <consStatServ", dialogos[2]);
                Assert.StartsWith("Retorno de Msg - NfeStatusServico2: <retConsStatServ", dialogos[3]);
            }
            finally
            {
                ambiente.Configurar();
            }
        }

        /// <summary>
        /// An NF-e signed, sent in a lot and authorised: its key and nProt.
        /// </summary>
        private string[] Autorizada()
        {
            nfecsharp nfe = new nfecsharp();
            // The name returned by GeraNFe(true) minus its NFe prefix is the key, and the same
            // name locates the signed file.
            string chave = ambiente.GeraNFe(true).Substring(3);
            string lote = Sem(() => nfe.GerarLote(Assinado("NFe" + chave), Interlocked.Increment(ref numeroLote)));
            // The part after '#' in the 103 reply is the receipt number.
            string nRec = Sem(() => nfe.NfeAutorizacao(lote)).Split('#')[1];
            string[] prot = Sem(() => nfe.NfeRetAutorizacao(nRec)).Split('#');
            // Any code other than 100 stops the calling test here.
            Assert.StartsWith("100-", prot[0]);
            return new[] { chave, prot[1] };
        }

        private static T Sem<T>(Func<T> acao)
        {
            // The lambda assigns the result, so it needs a starting value.
            T resultado = default(T);
            var dialogos = Ambiente.Dialogos(() => resultado = acao());
            // Any dialog fails the test, with every message joined as the failure text.
            Assert.True(dialogos.Count == 0, string.Join("\n", dialogos));
            return resultado;
        }

        private string Arquivo(string relativo)
        {
            return Path.Combine(ambiente.Pasta, relativo);
        }

        private string Assinado(string nfe)
        {
            // The signed copy sits in the assinado folder as the NF-e name plus -assinado.xml.
            return Arquivo("nfe/arquivos/assinado/" + nfe + "-assinado.xml");
        }

        private static XmlDocument Carregar(string caminho)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(caminho);
            return doc;
        }

        private static XmlElement Xml(string texto)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto);
            return doc.DocumentElement;
        }
    }
}
