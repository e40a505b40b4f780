/*
 * Shows a small window whose progress bar sweeps back and forth on a 10 ms timer. The form also
 * exposes public methods that pass salary calculations to a single CSalary created with the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace UserApp
{
	public class frmDemo : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar pgsBar;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Timer tmrProgressor;
		private System.ComponentModel.IContainer components;
		private int direction;
		private CSalary salaryDemo;


		public frmDemo()
		{
			InitializeComponent();
			salaryDemo = new CSalary();
		}

		protected override void Dispose(bool disposing)
		{
			tmrProgressor.Stop();
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.btnClose = new System.Windows.Forms.Button();
			this.pgsBar = new System.Windows.Forms.ProgressBar();
			this.tmrProgressor = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(215, 30);
			this.btnClose.Name = "btnClose";
			this.btnClose.TabIndex = 0;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// pgsBar
			// 
			this.pgsBar.AccessibleDescription = "My progress bar";
			this.pgsBar.AccessibleName = "accProgressBar";
			this.pgsBar.AccessibleRole = System.Windows.Forms.AccessibleRole.ProgressBar;
			this.pgsBar.Location = new System.Drawing.Point(5, 8);
			this.pgsBar.Name = "pgsBar";
			this.pgsBar.Size = new System.Drawing.Size(285, 16);
			this.pgsBar.Step = 1;
			this.pgsBar.TabIndex = 2;
			// 
			// tmrProgressor
			// 
			this.tmrProgressor.Enabled = true;
			this.tmrProgressor.Interval = 10;
			this.tmrProgressor.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// frmDemo
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 62);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.pgsBar,
			this.btnClose});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmDemo";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TestComplete dotNet Demo";
			this.Load += new System.EventHandler(this.frmDemo_Load);
			this.ResumeLayout(false);
		}
		#endregion

		[STAThread]
		static void Main()
		{
			Application.Run(new frmDemo());
		}

		private void btnClose_Click(object sender,  System.EventArgs e)
		{
			tmrProgressor.Enabled = false;
			Close();
		}

		/// <summary>
		/// Each tick moves the bar by the value of direction, which is +1 or -1. On reaching the
		/// maximum or minimum, that tick only flips the sign, so the bar reverses on the next tick.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			if (direction > 0)
			{
				if (pgsBar.Value < pgsBar.Maximum)
					pgsBar.Value += direction;
				else
					direction *= -1;
			}
			else
			{
				if (pgsBar.Value > pgsBar.Minimum)
					pgsBar.Value += direction;
				else
					direction *= -1;
			}

		}

		private void frmDemo_Load(object sender, System.EventArgs e)
		{
			// Direction starts at 1, so the bar first fills upward from its minimum.
			direction = 1;
		}

		public double SalaryCalculate(int WorkTimeBonus)
		{
			return salaryDemo.Calculate(WorkTimeBonus);
		}

		public double SalaryCalculate(int WorkTimeBonus, double SalaryBase)
		{
			return salaryDemo.Calculate(WorkTimeBonus, SalaryBase);
		}

		/// <summary>
		/// Multiplies in double here rather than calling the float-based CSalary.Convert.
		/// </summary>
		public double SalaryConvert(double Sum, double Rate)
		{
			return Sum * Rate;
		}

		public void SalaryInitialize(int salBase, int salOvertime, int salBonus, int salPenny)
		{
			salaryDemo.Initialize(salBase, salOvertime, salBonus, salPenny);
		}

	}
}
