using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Desinstalador
{
    public class Desinstalador : Form
    {
        private System.ComponentModel.IContainer components = null;

        public Desinstalador()
        {
            InitializeComponent();
        }
        private float ObtenerPorcetajeCPUProceso(string proceso)
        {
            float valor = 0;
            try
            {
               

             PerformanceCounter p = new PerformanceCounter();
             p.CategoryName = "Process";
             p.CounterName = "% Processor Time";
             p.InstanceName = proceso;
             // The first sample of a processor-time counter is always 0, so a second reading one
             // second later gives the real percentage.
             p.NextValue();
             Thread.Sleep(1000);
              valor=p.NextValue();
            }
            catch(Exception ex)
            {

            }
            return valor;
        }
        private void DesinstalarApp(string ruta_app)
        {
            try
            {
                if (Directory.Exists(ruta_app))
                {
                    foreach (Process p in Process.GetProcesses())
                    {
                        // ProcessName has no ".exe" extension, so this compares against the bare
                        // executable name.
                        if (p.ProcessName=="EnvioWebService")
                        {
                            try
                            {
                                p.Kill();
                            }
                            catch
                            {

                            }
                        }
                    }
                    // Gives the killed processes five seconds to exit and release file handles; a
                    // file still locked makes the recursive delete throw, and the catch below
                    // tells the user.
                    Thread.Sleep(5000);
                    // The uninstaller runs from inside the folder it deletes: a running program
                    // can't be deleted but can be moved, so it moves itself and its working
                    // folder to the temporary folder first.
                    Environment.CurrentDirectory = Path.GetTempPath();
                    File.Move(Application.ExecutablePath, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(Application.ExecutablePath)));
                    Directory.Delete(ruta_app, true);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void Desinstalador_Load(object sender, EventArgs e)
        {
            String ruta_app = Application.StartupPath;
            // Cuts the path at the first "\Version", so the uninstaller must run from a folder
            // under that segment; if it is absent, nothing is deleted.
            int version = ruta_app.IndexOf("\\Version");
            if (version >= 0)
            {
                ruta_app = ruta_app.Remove(version);

                DesinstalarApp(ruta_app);
            }
            else
                MessageBox.Show("Error: " + ruta_app + " no está en una carpeta \\Version.");
            Close();
            
        }

       

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Desinstalador
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(393, 249);
            this.Name = "Desinstalador";
            this.Text = "Desinstalador";
            this.Load += new System.EventHandler(this.Desinstalador_Load);
            this.ResumeLayout(false);

        }
    }
}
