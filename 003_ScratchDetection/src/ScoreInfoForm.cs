/*
 * A fixed-size dialog with four coloured labels showing the score bands. Their text is filled on
 * Load from Utility's score constants, so the displayed ranges change along with those constants.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ScratchDetection
{
    public class ScoreInfoForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblLow;
        private System.Windows.Forms.Label lblAvg;
        private System.Windows.Forms.Label lblMedium;
        private System.Windows.Forms.Label lblHigh;

        public ScoreInfoForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Neighbouring bands share their edge value: Good ends at kLOW_MAX_SCORE and Average
        /// starts at it. Replace shows only the lower bound.
        /// </summary>
        private void ScoreInfoForm_Load(object sender, EventArgs e)
        {
            lblLow.Text = "Good\n0 - " + Utility.kLOW_MAX_SCORE;
            lblAvg.Text = "Average\n" + Utility.kLOW_MAX_SCORE + " - " + Utility.kAVERAGE_MAX_SCORE;
            lblMedium.Text = "Monitor\n" + Utility.kAVERAGE_MAX_SCORE + " - " + Utility.kMEDIUM_MAX_SCORE;
            lblHigh.Text = "Replace\n> " + Utility.kMEDIUM_MAX_SCORE;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblLow = new System.Windows.Forms.Label();
            this.lblAvg = new System.Windows.Forms.Label();
            this.lblMedium = new System.Windows.Forms.Label();
            this.lblHigh = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblLow
            // 
            this.lblLow.BackColor = System.Drawing.Color.Lime;
            this.lblLow.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLow.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblLow.Location = new System.Drawing.Point(87, 21);
            this.lblLow.Name = "lblLow";
            this.lblLow.Size = new System.Drawing.Size(421, 73);
            this.lblLow.TabIndex = 0;
            this.lblLow.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblAvg
            // 
            this.lblAvg.BackColor = System.Drawing.Color.Yellow;
            this.lblAvg.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblAvg.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAvg.Location = new System.Drawing.Point(87, 123);
            this.lblAvg.Name = "lblAvg";
            this.lblAvg.Size = new System.Drawing.Size(421, 73);
            this.lblAvg.TabIndex = 1;
            this.lblAvg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblMedium
            // 
            this.lblMedium.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            this.lblMedium.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblMedium.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMedium.Location = new System.Drawing.Point(87, 227);
            this.lblMedium.Name = "lblMedium";
            this.lblMedium.Size = new System.Drawing.Size(421, 73);
            this.lblMedium.TabIndex = 2;
            this.lblMedium.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblHigh
            // 
            this.lblHigh.BackColor = System.Drawing.Color.Red;
            this.lblHigh.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblHigh.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHigh.Location = new System.Drawing.Point(87, 330);
            this.lblHigh.Name = "lblHigh";
            this.lblHigh.Size = new System.Drawing.Size(421, 73);
            this.lblHigh.TabIndex = 3;
            this.lblHigh.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ScoreInfoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(617, 449);
            this.Controls.Add(this.lblHigh);
            this.Controls.Add(this.lblMedium);
            this.Controls.Add(this.lblAvg);
            this.Controls.Add(this.lblLow);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScoreInfoForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Score Information";
            this.Load += new System.EventHandler(this.ScoreInfoForm_Load);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
