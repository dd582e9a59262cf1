/*
 * Exercises the util and nfecsharp helpers that build an access key, clean, cut and format text
 * and numbers, and read settings with defaults. Others write an unsigned NF-e XML, build a DPEC
 * from a lot, validate settings and warn about certificate expiry. The Ambiente fixture supplies
 * the working folder, the CNPJ, NF-e generation, dialog capture and Configurar. Every test that
 * writes a setting under the nfe key calls Configurar in a finally block so the next test starts
 * from the configured values.
 */
using System;
using System.IO;
using System.Xml;
using BACKUP_ARQUIVOS_DALSAFEN;
using nfec;
using Xunit;

namespace Testes
{
    [Collection("nfec")]
    public class UtilTestes
    {
        private readonly Ambiente ambiente;

        public UtilTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void ChaveDeAcessoTemAnoMesCnpjLimpoEDigito()
        {
            // The 44 digits are UF 35, year and month 2403 from the date, the CNPJ stripped of
            // dots, slash and hyphen, model 55, series 1 padded to 001, number 123 padded to nine
            // digits, type 1, code 12345678, and a final check digit.
            Assert.Equal("35240311222333000181550010000001231123456788", new nfecsharp().ChaveAcessoNFe("35", "2024-03-15T10:00:00-03:00", "11.222.333/0001-81", 55, 1, 123, 1, 12345678));
        }

        [Fact]
        public void TextosSaoLimposECortados()
        {
            // Hyphens and colons are dropped while letters and digits stay, and accented letters
            // become plain ones while spaces are kept.
            Assert.Equal("20240315T1000000300", util.LimpaTexto("2024-03-15T10:00:00-03:00"));
            Assert.Equal("Acao Sao Joao 11222333000181", util.LimpaTexto("Ação São João 11.222.333/0001-81"));
            Assert.Equal("abc", util.CortaTexto("abcdef", 3));
            Assert.Equal("ab", util.CortaTexto("ab", 3));
            // CortaTextoEsquerda keeps the last characters, so 2024 becomes 24; both cutting
            // helpers return text shorter than the limit unchanged.
            Assert.Equal("24", util.CortaTextoEsquerda("2024", 2));
            Assert.Equal("7", util.CortaTextoEsquerda("7", 2));
        }

        [Fact]
        public void ValoresTemAsCasasPedidasComPonto()
        {
            Assert.Equal("10.50", util.FormataValor("10.5", 2));
            Assert.Equal("2.0000", util.FormataValor("2", 4));
            // 0.12345 to four places gives 0.1235, so this midpoint is rounded up, not to the even
            // digit; shorter values are padded with zeros.
            Assert.Equal("0.1235", util.FormataValor("0.12345", 4));
            // The UF code lookup ignores case.
            Assert.Equal(35, util.CodUFIBGE("sp"));
            Assert.Equal(53, util.CodUFIBGE("DF"));
        }

        [Fact]
        public void ParametroAusenteOuVazioDaOPadrao()
        {
            try
            {
                // An empty stored value counts as absent, so the default 91 comes back.
                RegistroWindows.GravarValorDaChave("nfe", "UnidadeFederadaCodigo", "");
                Assert.Equal("91", util.ParametroConfig("UnidadeFederadaCodigo", "91"));
                Assert.Equal("x", util.ParametroConfig("NaoExiste", "x"));
                // A value present in the configuration wins over the default.
                Assert.Equal("SP", util.ParametroConfig("UnidadeFederada", "x"));
            }
            finally
            {
                ambiente.Configurar();
            }
        }

        [Fact]
        public void GeraNFeSemAssinarEscreveONFeFormatado()
        {
            string nfe = ambiente.GeraNFe(false);
            // The name is NFe plus the key: the fixed part holds UF 35, 2403, the CNPJ, model 55,
            // series 001 and five leading zeros of the number, followed by four varying digits,
            // type 1 and nine digits for code and check digit.
            Assert.Matches("^NFe352403112223330001815500100000\\d{4}1\\d{9}$", nfe);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(ambiente.Pasta, "nfe/arquivos", nfe + ".xml"));
            Assert.Equal(nfe, doc.GetElementsByTagName("infNFe")[0].Attributes["Id"].Value);
            // Index 46 of the 47-character name is the key's last digit, the check digit.
            Assert.Equal(nfe.Substring(46), doc.GetElementsByTagName("cDV")[0].InnerText);
            Assert.Equal("44555666000170", doc.GetElementsByTagName("dest")[0]["CNPJ"].InnerText);
            // Unit price carries ten decimals, quantity four and the total two: 2 × 10.50 gives
            // 21.00.
            Assert.Equal("10.5000000000", doc.GetElementsByTagName("vUnCom")[0].InnerText);
            Assert.Equal("2.0000", doc.GetElementsByTagName("qCom")[0].InnerText);
            Assert.Equal("21.00", doc.GetElementsByTagName("vNF")[0].InnerText);
            // Without signing, nothing with this name is written to the assinado folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(ambiente.Pasta, "nfe/arquivos/assinado"), nfe + "*"));

            // The callback edits the raw field arrays before the XML is built; semicolons separate
            // repeated entries, so each two-part field yields two elements.
            nfe = ambiente.GeraNFe(false, (ide, dest, transp, infAdic) =>
            {
                ide[1] = "1234";
                string[] rural = { "35;35", "2403;2403", "11222333000181;11222333000181", "", "123;456", "04;04", "0;0", "10;11", "" };
                Array.Copy(rural, 0, ide, 28, rural.Length);
                dest[21] = "11222333000181"; dest[22] = "Rua B"; dest[25] = "Centro"; dest[26] = "3550308"; dest[27] = "Sao Paulo"; dest[28] = "SP";
                transp[11] = "P&G"; transp[13] = "1.5;2"; transp[14] = "2;3";
                infAdic[1] = "Frete & seguro <incluso>";
            });
            doc.Load(Path.Combine(ambiente.Pasta, "nfe/arquivos", nfe + ".xml"));
            // cNF starts at index 38 of the name: three letters plus the 35 key digits before the
            // code.
            Assert.Equal(nfe.Substring(38, 8), doc.GetElementsByTagName("cNF")[0].InnerText);
            Assert.Equal(2, doc.GetElementsByTagName("refNFP").Count);
            // No street number is set among the dest fields here, and the retirada nro comes out
            // as 0.
            Assert.Equal("0", doc.GetElementsByTagName("retirada")[0]["nro"].InnerText);
            XmlNodeList volumes = doc.GetElementsByTagName("vol");
            Assert.Equal(2, volumes.Count);
            // The second parts of transp 13 and 14 belong to the second volume, whose gross weight
            // 3 is written with three decimals.
            Assert.Equal("3.000", volumes[1]["pesoB"].InnerText);
            Assert.Equal("P&G", volumes[0]["marca"].InnerText);
            // The mark in transp 11 goes only to the first volume.
            Assert.Null(volumes[1]["marca"]);
            // The ampersand and angle brackets round-trip, so they are escaped when written.
            Assert.Equal("Frete & seguro <incluso>", doc.GetElementsByTagName("infCpl")[0].InnerText);
        }

        [Fact]
        public void GeraDPECDoLote()
        {
            string chave = "35240311222333000181550010000009991123456788";
            string lote = Path.Combine(ambiente.Pasta, "nfe/lotes/000000000077-env-lot.xml");
            // The lot carries only what the DPEC summary reads: the key, the CPF, the UF and the
            // ICMS totals.
            File.WriteAllText(lote, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"3.10\"><idLote>000000000077</idLote><NFe><infNFe Id=\"NFe" + chave + "\"><dest><CPF>12345678909</CPF><enderDest><UF>RJ</UF></enderDest></dest><total><ICMSTot><vICMS>1.80</vICMS><vST>0.00</vST><vNF>10.00</vNF></ICMSTot></total></infNFe></NFe></enviNFe>");
            Assert.Equal("DPEC gerado com sucesso.", new nfecsharp().GeraDPEC(lote));

            XmlDocument dpec = new XmlDocument();
            // The DPEC file takes its number, 000000000077, from the lot file name and is written
            // to nfe/arquivos.
            dpec.Load(Path.Combine(ambiente.Pasta, "nfe/arquivos/000000000077-env-dpec.xml"));
            Assert.Equal("DPEC" + Ambiente.CNPJ, dpec.GetElementsByTagName("infDPEC")[0].Attributes["Id"].Value);
            // cUF is 35 although the recipient is in RJ.
            Assert.Equal("35", dpec.GetElementsByTagName("cUF")[0].InnerText);
            XmlNode resumo = dpec.GetElementsByTagName("resNFe")[0];
            Assert.Equal(chave, resumo["chNFe"].InnerText);
            Assert.Equal("12345678909", resumo["CPF"].InnerText);
            // The four values are joined to check them in one assertion: RJ, 10.00, 1.80 and 0.00.
            Assert.Equal("RJ10.001.800.00", resumo["UF"].InnerText + resumo["vNF"].InnerText + resumo["vICMS"].InnerText + resumo["vST"].InnerText);
        }

        [Fact]
        public void StatusComParametroErradoMostraOsErrosNumerados()
        {
            try
            {
                RegistroWindows.GravarValorDaChave("nfe", "Ambiente", "5");
                RegistroWindows.GravarValorDaChave("nfe", "TipoDanfe", "9");
                string retorno = null;
                // Validation fails before any request: the call returns a marker text and shows
                // one dialog with every error numbered.
                var dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().NfeStatusServico());
                Assert.Equal("<falha-parametros>", retorno);
                string msg = Assert.Single(dialogos);
                Assert.StartsWith("Validação - Alerta: Atenção! 2 erro(s) identificado(s).", msg);
                Assert.Contains("##1. Ambiente configurado inválido", msg);
                Assert.Contains("##2. Valor inválido para o parametro 'TipoDanfe'", msg);

                ambiente.Configurar();
                // This CNPJ differs only in its last check digit from the CNPJ in the keys above,
                // and that alone makes it rejected.
                RegistroWindows.GravarValorDaChave("nfe", "CNPJ", "11222333000182");
                dialogos = Ambiente.Dialogos(() => retorno = new nfecsharp().NfeStatusServico());
                Assert.Equal("<falha-parametros>", retorno);
                Assert.Contains("##1. CNPJ (11222333000182) informado na chave de parametros é inválido.", Assert.Single(dialogos));
            }
            finally
            {
                ambiente.Configurar();
            }
        }

        [Fact]
        public void AvisaQuandoOCertificadoExpiraDentroDoPrazo()
        {
            try
            {
                RegistroWindows.GravarValorDaChave("nfe", "AvisoExpiraCertificado", "30");
                // Creating nfecsharp is enough to raise the warning; the message date shows the
                // certificate expires ten days from today, inside the 30-day window.
                string aviso = Assert.Single(Ambiente.Dialogos(() => new nfecsharp()));
                Assert.StartsWith("Certificado digital: ", aviso);
                Assert.Contains(DateTime.Now.AddDays(10).ToString("dd/MM/yyyy"), aviso);

                RegistroWindows.GravarValorDaChave("nfe", "AvisoExpiraCertificado", "5");
                // A five-day window no longer covers the ten days left, so no dialog appears.
                Assert.Empty(Ambiente.Dialogos(() => new nfecsharp()));
                // With a serial that matches no certificate, no warning is shown even with the
                // 30-day window.
                RegistroWindows.GravarValorDaChave("nfe", "NoSerieCertificado", "xxx");
                RegistroWindows.GravarValorDaChave("nfe", "AvisoExpiraCertificado", "30");
                Assert.Empty(Ambiente.Dialogos(() => new nfecsharp()));
            }
            finally
            {
                ambiente.Configurar();
            }
        }
    }
}
