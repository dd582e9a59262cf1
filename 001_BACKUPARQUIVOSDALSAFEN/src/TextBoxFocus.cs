/*
 * A TextBox that recolours its background and text when focus changes: OnEnter applies BackColorIn
 * and ForeColorIn, and OnLeave applies the Out pair. BackColor and ForeColor are hidden from the
 * designer, so these four properties are edited there instead. Because the constructor fills only
 * the fields, the box keeps its inherited colours until the first Enter.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public class TextBoxFocus : TextBox
    {
        private Color _backColorIn;
        private Color _backColorOut;
        private Color _foreColorIn;
        private Color _foreColorOut;

        #region Propriedades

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

        /// <summary>
        /// The defaults give blue text on light green while focused and black text on white
        /// afterwards.
        /// </summary>
        public TextBoxFocus()
        {
            _backColorIn = Color.LightGreen;
            _backColorOut = Color.White;
            _foreColorIn = Color.Blue;
            _foreColorOut = Color.Black;
        }

        /// <summary>
        /// The base Enter event fires before the colours are set, so any colour a handler assigns
        /// there is replaced.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            this.BackColor = this._backColorIn;
            this.ForeColor = this._foreColorIn;
        }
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
