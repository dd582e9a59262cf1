/*
 * A RadioButton that highlights its background while it holds focus. It applies BackColorIn on
 * Enter and BackColorOut on Leave, and BackColor itself is hidden from the designer, so only the
 * In/Out pair is set there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public class RadioButtonFocus : RadioButton
    {
        private Color _backColorIn;
        private Color _backColorOut;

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

        public RadioButtonFocus()
        {
            _backColorIn = Color.LightGreen;
            // Control is the default Form background, so with the defaults the button blends back
            // into a plain form once it loses focus.
            _backColorOut = SystemColors.Control;
        }

        #endregion Propriedades

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            this.BackColor = this._backColorIn;
        }
        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            this.BackColor = this._backColorOut;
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
    }
}
