/*
 * Shows two totals from Estadisticas in a small dialog, filled when the form loads and again on
 * each Refrescar click. Both paths go through ObtenerEstadisticas, which closes the form on any
 * exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Welravel
{
    public class frmEstadisticas : Form
    {
        private GroupBox lblEstadisticas;
        private TextBox txtTotalEnviado2018;
        private Button btnRefrescarEstadisticas;
        private TextBox txtTotalGeneral2018;
        private Label lblTotalEnviado2018;
        private Label lblTotalGeneral2018;
        private System.ComponentModel.IContainer components = null;

        public frmEstadisticas()
        {
            this.InitializeComponent();
            // Figures load when the form loads, so a failure shows the message and closes the
            // window once it exists, not during construction.
            Load += (sender, e) => ObtenerEstadisticas();
        }
        private void btnRefrescarEstadisticas_Click(object sender, EventArgs e)
        {
            ObtenerEstadisticas();
        }
        private void ObtenerEstadisticas()
        {
            try
            {
                txtTotalGeneral2018.Text = Convert.ToString(Estadisticas.ObtenerTotalGeneral());
                // Runs only if the general total succeeded; if this call throws, the first box
                // keeps its new value until the form closes.
                txtTotalEnviado2018.Text = Convert.ToString(Estadisticas.ObtenerTotalEnviado());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Closing also ends a failed refresh, not just the first load.
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the group box gathers the labels, text boxes and button, then
        /// resumed once.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblEstadisticas = new System.Windows.Forms.GroupBox();
            this.txtTotalEnviado2018 = new System.Windows.Forms.TextBox();
            this.btnRefrescarEstadisticas = new System.Windows.Forms.Button();
            this.txtTotalGeneral2018 = new System.Windows.Forms.TextBox();
            this.lblTotalEnviado2018 = new System.Windows.Forms.Label();
            this.lblTotalGeneral2018 = new System.Windows.Forms.Label();
            this.lblEstadisticas.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblEstadisticas
            // 
            this.lblEstadisticas.Controls.Add(this.txtTotalEnviado2018);
            this.lblEstadisticas.Controls.Add(this.btnRefrescarEstadisticas);
            this.lblEstadisticas.Controls.Add(this.txtTotalGeneral2018);
            this.lblEstadisticas.Controls.Add(this.lblTotalEnviado2018);
            this.lblEstadisticas.Controls.Add(this.lblTotalGeneral2018);
            this.lblEstadisticas.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEstadisticas.Location = new System.Drawing.Point(18, 9);
            this.lblEstadisticas.Name = "lblEstadisticas";
            this.lblEstadisticas.Size = new System.Drawing.Size(335, 160);
            this.lblEstadisticas.TabIndex = 4;
            this.lblEstadisticas.TabStop = false;
            this.lblEstadisticas.Text = "Estadísticas";
            // 
            // txtTotalEnviado2018
            // 
            this.txtTotalEnviado2018.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTotalEnviado2018.Location = new System.Drawing.Point(161, 77);
            this.txtTotalEnviado2018.Name = "txtTotalEnviado2018";
            this.txtTotalEnviado2018.Size = new System.Drawing.Size(153, 26);
            this.txtTotalEnviado2018.TabIndex = 9;
            // 
            // btnRefrescarEstadisticas
            // 
            this.btnRefrescarEstadisticas.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnRefrescarEstadisticas.Location = new System.Drawing.Point(226, 119);
            this.btnRefrescarEstadisticas.Name = "btnRefrescarEstadisticas";
            this.btnRefrescarEstadisticas.Size = new System.Drawing.Size(88, 26);
            this.btnRefrescarEstadisticas.TabIndex = 1;
            this.btnRefrescarEstadisticas.Text = "Refrescar";
            this.btnRefrescarEstadisticas.UseVisualStyleBackColor = true;
            this.btnRefrescarEstadisticas.Click += new System.EventHandler(this.btnRefrescarEstadisticas_Click);
            // 
            // txtTotalGeneral2018
            // 
            this.txtTotalGeneral2018.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTotalGeneral2018.Location = new System.Drawing.Point(161, 34);
            this.txtTotalGeneral2018.Name = "txtTotalGeneral2018";
            this.txtTotalGeneral2018.Size = new System.Drawing.Size(153, 26);
            this.txtTotalGeneral2018.TabIndex = 4;
            // 
            // lblTotalEnviado2018
            // 
            this.lblTotalEnviado2018.AutoSize = true;
            this.lblTotalEnviado2018.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTotalEnviado2018.Location = new System.Drawing.Point(15, 80);
            this.lblTotalEnviado2018.Name = "lblTotalEnviado2018";
            this.lblTotalEnviado2018.Size = new System.Drawing.Size(145, 20);
            this.lblTotalEnviado2018.TabIndex = 5;
            this.lblTotalEnviado2018.Text = "Total Enviado 2018";
            // 
            // lblTotalGeneral2018
            // 
            this.lblTotalGeneral2018.AutoSize = true;
            this.lblTotalGeneral2018.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTotalGeneral2018.Location = new System.Drawing.Point(13, 37);
            this.lblTotalGeneral2018.Name = "lblTotalGeneral2018";
            this.lblTotalGeneral2018.Size = new System.Drawing.Size(145, 20);
            this.lblTotalGeneral2018.TabIndex = 4;
            this.lblTotalGeneral2018.Text = "Total General 2018";
            // 
            // frmEstadisticas
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DodgerBlue;
            this.ClientSize = new System.Drawing.Size(372, 187);
            this.Controls.Add(this.lblEstadisticas);
            this.Name = "frmEstadisticas";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Estadisticas";
            this.lblEstadisticas.ResumeLayout(false);
            this.lblEstadisticas.PerformLayout();
            this.ResumeLayout(false);

        }
   }
}
