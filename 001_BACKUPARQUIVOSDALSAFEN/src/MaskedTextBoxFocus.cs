/*
 * A MaskedTextBox that recolours both its background and its text as focus moves: OnEnter applies
 * the In pair and OnLeave the Out pair. BackColor and ForeColor are hidden from the designer's
 * property grid, so the four In/Out colours are edited there instead. The constructor only fills
 * the fields, so the box shows its inherited colours until the first Enter.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public class MaskedTextBoxFocus : MaskedTextBox
    {
        private Color _backColorIn;
        private Color _backColorOut;
        private Color _foreColorIn;
        private Color _foreColorOut;

        #region Propriedades

        /// <summary>
        /// Changing this while the box already has focus takes effect only at the next Enter.
        /// </summary>
        public Color BackColorIn
        {
            get { return (_backColorIn); }
            set { _backColorIn = value; }
        }

        public Color BackColorOut
        {
            get { return (_backColorOut); }
            set { _backColorOut = value; }
        }

        public Color ForeColorIn
        {
            get { return (_foreColorIn); }
            set { _foreColorIn = value; }
        }

        public Color ForeColorOut
        {
            get { return (_foreColorOut); }
            set { _foreColorOut = value; }
        }

        #endregion Propriedades

        public MaskedTextBoxFocus()
        {
            _backColorIn = Color.LightGreen;
            _backColorOut = Color.White;
            _foreColorIn = Color.Blue;
            _foreColorOut = Color.Black;
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            this.BackColor = this._backColorIn;
            this.ForeColor = this._foreColorIn;
        }
        /// <summary>
        /// The base call comes first, so the Out pair replaces any colour a Leave handler sets.
        /// With the defaults, the box goes back to black text on white.
        /// </summary>
        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            this.BackColor = this._backColorOut;
            this.ForeColor = this._foreColorOut;
        }
        [Browsable(false)]
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
            }
        }
        [Browsable(false)]
        public override Color ForeColor
        {
            get
            {
                return base.ForeColor;
            }
            set
            {
                base.ForeColor = value;
            }
        }
    }
}
