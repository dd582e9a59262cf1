/*
 * Checks, on real WinForms forms, that the focus-aware text boxes, buttons and radio buttons swap
 * their colours when focus enters and leaves. It also checks that RegistroWindows creates, writes,
 * reads, lists and deletes keys under HKEY_CURRENT_USER. FocoEntraSai drives every colour test:
 * each test hands it a fresh control and compares some of the four colours it returns.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BACKUP_ARQUIVOS_DALSAFEN;
using Microsoft.Win32;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Membership in the nfec collection makes xUnit run these tests one at a time with the other
    /// classes of that collection, never in parallel with them.
    /// </summary>
    [Collection("nfec")]
    public class ParteUmTestes
    {
        /// <summary>
        /// Shows the control on a form beside a plain button, gives it focus, then moves focus away.
        /// </summary>
        private static Color[] FocoEntraSai(Control controle)
        {
            using (Form form = new Form())
            {
                Button outro = new Button();
                form.Controls.Add(controle);
                form.Controls.Add(outro);
                // The form must be shown, since Focus does nothing on a control that is not
                // visible.
                form.Show();
                // Focus starts on the other button so that focusing controle is a real change of
                // focus and raises its enter handling.
                outro.Focus();
                // DoEvents lets the queued focus messages run, so the colour handlers have fired
                // before any colour is read.
                Application.DoEvents();
                controle.Focus();
                Application.DoEvents();
                Color dentroFundo = controle.BackColor, dentroTexto = controle.ForeColor;
                outro.Focus();
                Application.DoEvents();
                // Indexes 0 and 1 hold back and fore colour while focused, 2 and 3 the same
                // colours after focus left.
                return new[] { dentroFundo, dentroTexto, controle.BackColor, controle.ForeColor };
            }
        }

        [Fact]
        public void CaixasDeTextoTrocamAsCoresNoFoco()
        {
            // With no colours set, TextBoxFocus uses LightGreen on Blue while focused and White on
            // Black after leaving.
            Assert.Equal(new[] { Color.LightGreen, Color.Blue, Color.White, Color.Black }, FocoEntraSai(new TextBoxFocus()));
            MaskedTextBoxFocus mascara = new MaskedTextBoxFocus { BackColorIn = Color.Yellow, ForeColorIn = Color.Red, BackColorOut = Color.Gray, ForeColorOut = Color.Navy };
            Assert.Equal(new[] { Color.Yellow, Color.Red, Color.Gray, Color.Navy }, FocoEntraSai(mascara));
        }

        [Fact]
        public void BotoesTrocamOFundoNoFoco()
        {
            Color[] botao = FocoEntraSai(new ButtonFocus());
            // Only back colours are compared: index 0 while focused and index 2 after focus left.
            Assert.Equal(new[] { Color.LightGreen, Color.WhiteSmoke }, new[] { botao[0], botao[2] });
            Color[] radio = FocoEntraSai(new RadioButtonFocus());
            // The radio button goes back to the system control colour rather than to WhiteSmoke.
            Assert.Equal(new[] { Color.LightGreen, SystemColors.Control }, new[] { radio[0], radio[2] });
        }

        [Fact]
        public void RegistroGuardaLeListaEApagaValores()
        {
            const string chave = "nfec-teste-registro";
            // Passing false lets the cleanup succeed when no earlier run left the key behind.
            Registry.CurrentUser.DeleteSubKeyTree(chave, false);
            // A missing key reads as an empty string for a single value but as null for the whole
            // list.
            Assert.Equal("", RegistroWindows.LerValorDaChave(chave, "Campo"));
            Assert.Null(RegistroWindows.LerTodoValorDaChave(chave));

            RegistroWindows.CriarSubChave(chave, "Sub");
            // CriarSubChave creates the parent on the way, since Sub is made before
            // CriarChaveRegistro runs; an existing key without values lists as empty, not null.
            Assert.Empty(RegistroWindows.LerTodoValorDaChave(chave + "\\Sub"));
            RegistroWindows.CriarChaveRegistro(chave);
            Assert.Empty(RegistroWindows.LerTodoValorDaChave(chave));
            RegistroWindows.GravarValorDaChave(chave, "Campo", "  valor  ");
            RegistroWindows.GravarValorDaChave(chave, "Outro", "2");
            // The spaces written around valor are gone when it is read back.
            Assert.Equal("valor", RegistroWindows.LerValorDaChave(chave, "Campo"));
            Assert.Equal("", RegistroWindows.LerValorDaChave(chave, "Inexistente"));
            Assert.Equal(new[] { "Campo", "Outro" }, RegistroWindows.LerTodoValorDaChave(chave).OrderBy(n => n).ToArray());

            RegistroWindows.CriarSubChave(chave, "Sub");
            RegistroWindows.GravarValorDaChave(chave + "\\Sub", "X", "1");
            Assert.Equal("1", RegistroWindows.LerValorDaChave(chave + "\\Sub", "X"));
            RegistroWindows.ApagarValorDaChave(chave + "\\Sub");
            RegistroWindows.ApagarValorDaChave(chave);
            // Null here shows the key itself was removed, not just its values.
            Assert.Null(RegistroWindows.LerTodoValorDaChave(chave));
        }
    }
}
