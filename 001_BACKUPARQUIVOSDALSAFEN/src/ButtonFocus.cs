/*
 * A Button that changes its background as keyboard focus arrives and leaves. OnEnter applies
 * BackColorIn and OnLeave applies BackColorOut, and the plain BackColor property is hidden from
 * the designer, so the two In/Out colours are what gets set there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BACKUP_ARQUIVOS_DALSAFEN
{
    public class ButtonFocus : Button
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

        #endregion Propriedades

        public ButtonFocus()
        {
            _backColorIn = Color.LightGreen;
            _backColorOut = Color.WhiteSmoke;
        }

        /// <summary>
        /// The base call runs first, so if an Enter handler sets BackColor, BackColorIn replaces
        /// that colour straight after.
        /// </summary>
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
