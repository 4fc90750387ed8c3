using System;
using System.Drawing;
using System.Windows.Forms;

namespace MixSwitch {
    // What the program's windows share: font, icon, position and scaling from 96 dpi layouts.
    internal class AppWindow : Form {
        private readonly Icon icon = IconFactory.Make(IconState.Enabled);

        public AppWindow() {
            Font = new Font("Segoe UI", 10F);
            Icon = icon;
            StartPosition = FormStartPosition.CenterScreen;
        }

        // The layouts are in pixels at 96 dpi: they are scaled once all controls exist and before the form is centred.
        protected override void OnLoad(EventArgs e) {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            base.OnLoad(e);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) icon.Dispose();
        }
    }
}
