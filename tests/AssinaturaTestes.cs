/*
 * Tests signing, signature checking, the certificate date, schema validation and lot building in
 * nfecsharp against the shared Ambiente. Each test makes its notes with GeraNFe or writes small
 * XML files into PathPrincipal. It then checks what was written under nfe/arquivos and nfe/lotes.
 * Tests that change a registry value call Configurar in finally, so a failure leaves no altered
 * setting for later tests.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using BACKUP_ARQUIVOS_DALSAFEN;
using nfec;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Joining the "nfec" collection is what lets xUnit pass the shared Ambiente to the
    /// constructor.
    /// </summary>
    [Collection("nfec")]
    public class AssinaturaTestes
    {
        private const string Declaracao = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        private readonly Ambiente ambiente;

        public AssinaturaTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Where signing leaves a note: the assinado folder, named after the note plus
        /// "-assinado.xml".
        /// </summary>
        private string Assinado(string nfe)
        {
            return Path.Combine(ambiente.Pasta, "nfe/arquivos/assinado", nfe + "-assinado.xml");
        }

        [Fact]
        public void GeraNFeAssinadoNumaLinhaComADeclaracao()
        {
            string nfe = ambiente.GeraNFe(true);
            string[] linhas = File.ReadAllLines(Assinado(nfe));
            // Declaration and root share one line, with no line break anywhere.
            Assert.Single(linhas);
            Assert.StartsWith(Declaracao + "<NFe", linhas[0]);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(linhas[0]);
            // The signature is the second child of NFe, right after infNFe.
            Assert.Equal(new[] { "infNFe", "Signature" }, new[] { doc.DocumentElement.ChildNodes[0].LocalName, doc.DocumentElement.ChildNodes[1].LocalName });
            // GeraNFe returns the Id that infNFe carries, so the signature references "#" plus
            // that value.
            Assert.Equal("#" + nfe, doc.GetElementsByTagName("Reference")[0].Attributes["URI"].Value);
        }

        [Fact]
        public void AssinaComSerieGuardadaComEspacosEMinusculas()
        {
            string arquivo = Path.Combine(ambiente.Pasta, "nfe/arquivos/evento.xml");
            File.WriteAllText(arquivo, "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infEvento Id=\"ID1\"><tpAmb>2</tpAmb></infEvento></evento>");
            try
            {
                // The same serial as Ambiente.Serie, but in lower case and spaced in pairs;
                // signing must still find the certificate.
                RegistroWindows.GravarValorDaChave("nfe", "NoSerieCertificado", "1a 2b 3c 4d 5e");
                string retorno = new nfecsharp().AssinarArquivoXML(arquivo, "infEvento");
                // The return is a message, and success is detected by "sucesso" appearing after
                // its first character.
                Assert.True(retorno.IndexOf("sucesso") > 0, retorno);
            }
            finally
            {
                ambiente.Configurar();
            }
            string assinado = File.ReadAllText(Path.Combine(ambiente.Pasta, "nfe/arquivos/assinado/evento-assinado.xml"));
            // The output starts straight at the root element, with no declaration in front.
            Assert.StartsWith("<evento", assinado);
            Assert.True(new nfecsharp().ValidaAssinaturaDigital(Path.Combine(ambiente.Pasta, "nfe/arquivos/assinado/evento-assinado.xml")));
        }

        [Fact]
        public void AssinaturaComSerieInexistenteDevolveOErro()
        {
            string nfe = ambiente.GeraNFe(false);
            try
            {
                // No certificate in the store has this serial.
                RegistroWindows.GravarValorDaChave("nfe", "NoSerieCertificado", "0BADC0DE");
                string retorno = null;
                string dialogo = Assert.Single(Ambiente.Dialogos(() => retorno = new nfecsharp().AssinarArquivoXML(Path.Combine(ambiente.Pasta, "nfe/arquivos", nfe + ".xml"), "infNFe")));
                Assert.StartsWith("Erro 95 - AssinarXMLNFe.", retorno);
                Assert.Contains("0BADC0DE", retorno);
                // The same error text is both returned and shown once in a dialog titled NF-e.
                Assert.Equal("NF-e: " + retorno, dialogo);
            }
            finally
            {
                ambiente.Configurar();
            }
            // A failed signing writes no signed file.
            Assert.False(File.Exists(Assinado(nfe)));
        }

        [Fact]
        public void AssinaturaAlteradaNaoConfere()
        {
            string assinado = Assinado(ambiente.GeraNFe(true));
            Assert.True(new nfecsharp().ValidaAssinaturaDigital(assinado));
            // Changing the total after signing must make the digest no longer match.
            File.WriteAllText(assinado, File.ReadAllText(assinado).Replace("<vNF>21.00</vNF>", "<vNF>12.00</vNF>"));
            Assert.False(new nfecsharp().ValidaAssinaturaDigital(assinado));
        }

        [Fact]
        public void DataDoCertificadoEAValidadeDele()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySerialNumber, Ambiente.Serie, false)[0];
            store.Close();
            // Expects NotAfter in DateTime's default ToString format for the current culture.
            Assert.Equal(cert.NotAfter.ToString(), new nfecsharp().DataCertificado());
        }

        [Fact]
        public void ValidaPeloSchemaEExplicaOsErros()
        {
            string schema = "<?xml version=\"1.0\"?><xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://www.portalfiscal.inf.br/nfe\" elementFormDefault=\"qualified\">"
                + "<xs:element name=\"NFe\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"cNF\"><xs:annotation><xs:documentation>Codigo numerico que compoe a chave de acesso</xs:documentation></xs:annotation>"
                + "<xs:simpleType><xs:restriction base=\"xs:string\"><xs:pattern value=\"[0-9]{8}\"/></xs:restriction></xs:simpleType></xs:element>"
                + "<xs:element name=\"natOp\" type=\"xs:string\"><xs:annotation><xs:documentation>Natureza da operacao</xs:documentation></xs:annotation></xs:element>"
                + "</xs:sequence></xs:complexType></xs:element></xs:schema>";
            File.WriteAllText(Path.Combine(ambiente.Pasta, "nfe/schemas/teste.xsd"), schema);
            File.WriteAllText(Path.Combine(ambiente.Pasta, "nfe/schemas/leiauteNFe_v3.10.xsd"), schema);
            string bom = Path.Combine(ambiente.Pasta, "nfe/arquivos/bom.xml"), ruim = Path.Combine(ambiente.Pasta, "nfe/arquivos/ruim.xml");
            File.WriteAllText(bom, "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cNF>12345678</cNF><natOp>Venda</natOp></NFe>");
            File.WriteAllText(ruim, "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cNF>12ab</cNF><natOp>Venda</natOp></NFe>");

            Assert.Equal("OK", new nfecsharp().ValidarArquivoXML(bom, "teste.xsd", false));
            // Each error is numbered and named by element, then explained with its
            // xs:documentation text, and ends in \r\n; "12ab" breaks the eight-digit pattern.
            Assert.Equal("## 1. 'cNF': Codigo numerico que compoe a chave de acesso\r\n", new nfecsharp().ValidarArquivoXML(ruim, "teste.xsd", false));

            // With PathPrincipal empty every folder is taken from the application's.
            string aplicacao = Path.Combine(Application.StartupPath, "nfe");
            // With PathPrincipal empty, retornos and schemas are taken from this folder under
            // Application.StartupPath.
            Directory.CreateDirectory(Path.Combine(aplicacao, "retornos"));
            Directory.CreateDirectory(Path.Combine(aplicacao, "schemas"));
            File.WriteAllText(Path.Combine(aplicacao, "schemas/teste.xsd"), schema);
            File.WriteAllText(Path.Combine(aplicacao, "schemas/leiauteNFe_v3.10.xsd"), schema);
            try
            {
                RegistroWindows.GravarValorDaChave("nfe", "PathPrincipal", "");
                string retorno = null;
                // No dialog may appear even though PathPrincipal is empty.
                Assert.Empty(Ambiente.Dialogos(() => retorno = new nfecsharp().ValidarArquivoXML(ruim, "teste.xsd", false)));
                Assert.Equal("## 1. 'cNF': Codigo numerico que compoe a chave de acesso\r\n", retorno);
            }
            finally
            {
                ambiente.Configurar();
                // Removed after the settings are restored, so the application folder is left as
                // before.
                Directory.Delete(aplicacao, true);
            }
        }

        [Fact]
        public void GerarLoteJuntaAsNotasERenomeiaAsAssinadas()
        {
            string primeira = Assinado(ambiente.GeraNFe(true)), segunda = Assinado(ambiente.GeraNFe(true));
            // The second one as another program may leave it, with the declaration on a line of its own.
            File.WriteAllText(segunda, File.ReadAllText(segunda).Replace(Declaracao, Declaracao + "\r\n"));
            string faltando = Path.Combine(ambiente.Pasta, "nfe/arquivos/assinado/nao-existe-assinado.xml");
            string retorno = null;
            // Paths are separated by ";" with a trailing ";"; the missing one raises a single
            // dialog, and the other two still go into the lot.
            Assert.Single(Ambiente.Dialogos(() => retorno = new nfecsharp().GerarLote(primeira + ";" + faltando + ";" + segunda + ";", 5)));
            // Lot number 5 is padded to twelve digits to name the file.
            string lote = Path.Combine(ambiente.Pasta, "nfe", "lotes", "000000000005-env-lot.xml");
            // The return is the lot path with backslashes, then "Arquivo NF-e Inexistente \r\n"
            // and the missing path, with nothing between them.
            Assert.Equal(ambiente.Pasta + "\\nfe\\lotes\\000000000005-env-lot.xml" + "Arquivo NF-e Inexistente \r\n" + faltando, retorno);

            XmlDocument doc = new XmlDocument();
            doc.Load(lote);
            Assert.Equal("000000000005", doc.GetElementsByTagName("idLote")[0].InnerText);
            // Both notes and both signatures are in the lot, including the one whose declaration
            // sat on its own line.
            Assert.Equal(2, doc.GetElementsByTagName("NFe").Count);
            Assert.Equal(2, doc.GetElementsByTagName("Signature").Count);
            Assert.False(File.Exists(primeira));
            // Each included file is renamed by replacing "assinado.xml" with the lot file name, so
            // the signed name no longer exists.
            Assert.True(File.Exists(primeira.Replace("assinado.xml", "000000000005-env-lot.xml")));
            Assert.True(File.Exists(segunda.Replace("assinado.xml", "000000000005-env-lot.xml")));
        }
    }
}
