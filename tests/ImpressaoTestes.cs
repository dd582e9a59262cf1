/*
 * Tests the DANFE, DPEC and CC-e PDF output, FCI loading and e-mail sending of nfecsharp against
 * the shared Ambiente. Printing uses an unsigned note from GeraNFe, and the e-mail test reads the
 * messages the local SMTP server stored under Maildir/new.
 */
using System.IO;
using System.Linq;
using BACKUP_ARQUIVOS_DALSAFEN;
using nfec;
using Xunit;

namespace Testes
{
    [Collection("nfec")]
    public class ImpressaoTestes
    {
        private readonly Ambiente ambiente;

        public ImpressaoTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void ImprimeDanfeDPECECCeEmPDF()
        {
            string xml = Path.Combine(ambiente.Pasta, "nfe/arquivos", ambiente.GeraNFe(false) + ".xml");
            // The trailing slash lets file names be appended directly.
            string pdf = Path.Combine(ambiente.Pasta, "nfe/arquivos/PDF/");
            nfecsharp nfe = new nfecsharp();
            Assert.True(nfe.NFeDanfe(xml, pdf + "danfe.pdf", 1, false));
            Assert.True(nfe.NFeDPEC(xml, pdf + "dpec.pdf", 1, false, "123456789012345"));
            Assert.True(nfe.ImpCCe(xml, pdf + "cce.pdf", 1));
            foreach (string nome in new[] { "danfe", "dpec", "cce" })
            {
                string conteudo = File.ReadAllText(pdf + nome + ".pdf");
                Assert.StartsWith("%PDF-", conteudo);
                // Each PDF must contain the source XML's file name.
                Assert.Contains(Path.GetFileName(xml), conteudo);
            }

            // A missing XML gives false and writes no output file.
            Assert.False(nfe.NFeDanfe(xml + ".falta", pdf + "falta.pdf", 1, false));
            Assert.False(nfe.ImpCCe(xml + ".falta", pdf + "falta.pdf", 1));
            Assert.False(File.Exists(pdf + "falta.pdf"));
        }

        [Fact]
        public void CarregaFCISoComOsDoisArquivos()
        {
            string xml = Path.Combine(ambiente.Pasta, "nfe/arquivos", ambiente.GeraNFe(false) + ".xml");
            string fci = Path.Combine(ambiente.Pasta, "fci.txt");
            File.WriteAllText(fci, "FCI");
            // Both files must exist: the same call with a missing FCI file returns false.
            Assert.True(new nfecsharp().NFeFCI(xml, fci));
            Assert.False(new nfecsharp().NFeFCI(xml, fci + ".falta"));
        }

        [Fact]
        public void EnviaEmailComAnexoAosDestinatarios()
        {
            string anexo = Path.Combine(ambiente.Pasta, "anexo.xml");
            File.WriteAllText(anexo, "<NFe/>");
            string falta = Path.Combine(ambiente.Pasta, "falta.pdf");
            string retorno = null;
            // Addresses use ";" with spaces and a trailing ";"; the missing attachment raises one
            // dialog and is left out, while the mail is still sent.
            string aviso = Assert.Single(Ambiente.Dialogos(() => retorno = new nfecsharp().EnviaEmail("a@exemplo.com.br; b@exemplo.com.br;", "NF-e 123", "<b>corpo</b>", anexo + ";" + falta)));
            // The warning text comes first in the return, followed directly by "OK".
            Assert.Equal("Anexo não encontrado!\r\n" + falta + "OK", retorno);
            Assert.Equal("NF-e: Anexo não encontrado!\r\n" + falta, aviso);

            // Single requires that the first send stored exactly one message.
            string mensagem = File.ReadAllText(Directory.GetFiles(Path.Combine(ambiente.Maildir, "new")).Single());
            Assert.Contains("To: a@exemplo.com.br, b@exemplo.com.br", mensagem);
            Assert.Contains("Subject: NF-e 123", mensagem);
            Assert.Contains("anexo.xml", mensagem);
            Assert.DoesNotContain("falta.pdf", mensagem);

            // With a null attachment list there is no dialog, and a second message arrives.
            Assert.Empty(Ambiente.Dialogos(() => retorno = new nfecsharp().EnviaEmail("a@exemplo.com.br", "Sem anexo", "corpo", null)));
            Assert.Equal("OK", retorno);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ambiente.Maildir, "new")).Length);
        }
    }
}
