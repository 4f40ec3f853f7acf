namespace DravaVo
{
    partial class Form1
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.btnProbarRanking = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.SuspendLayout();
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = true;
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView21.Location = new System.Drawing.Point(0, 0);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(983, 649);
            this.webView21.TabIndex = 0;
            this.webView21.ZoomFactor = 1D;
            // 
            // btnProbarRanking
            // 
            this.btnProbarRanking.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnProbarRanking.Location = new System.Drawing.Point(0, 0);
            this.btnProbarRanking.Name = "btnProbarRanking";
            this.btnProbarRanking.Size = new System.Drawing.Size(983, 24);
            this.btnProbarRanking.TabIndex = 1;
            this.btnProbarRanking.Text = "Probar reporte";
            this.btnProbarRanking.UseVisualStyleBackColor = true;
            this.btnProbarRanking.Click += new System.EventHandler(this.btnProbarRanking_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(983, 649);
            this.Controls.Add(this.webView21);
            this.Controls.Add(this.btnProbarRanking);
            this.Name = "Form1";
            this.Text = "Gráficos Gerenciales";
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private System.Windows.Forms.Button btnProbarRanking;
    }
}
