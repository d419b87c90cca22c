/*
 * Plain window that shows any bindable source in a docked, read-only DataGridView; DataSource
 * passes straight through to the grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.FastData
{
    public class FastTableVisualizerForm : Form
    {
        private System.ComponentModel.IContainer components;
        private DataGridView dataGridView;

		public FastTableVisualizerForm()
        {
            InitializeComponent();
        }

		/// <summary>
		/// Setting this rebinds the grid at once; users cannot add, delete or edit rows.
		/// </summary>
		public Object DataSource
		{
			get
			{
				return dataGridView.DataSource;
			}
			set
			{
				dataGridView.DataSource = value;
			}
		}

		/// <summary>
		/// Unbinds the grid, which would otherwise go on listening to its source.
		/// </summary>
		protected override void Dispose(bool disposing)
        {
            if (disposing)
				dataGridView.DataSource = null;
            if (disposing && (components != null))
			{
				components.Dispose();
			}
            base.Dispose(disposing);
        }

		private void InitializeComponent()
        {
            this.dataGridView = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView.Location = new System.Drawing.Point(0, 0);
            this.dataGridView.MultiSelect = false;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.ShowEditingIcon = false;
            this.dataGridView.Size = new System.Drawing.Size(360, 290);
            this.dataGridView.TabIndex = 0;
            // 
            // FastTableVisualizerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(360, 290);
            this.Controls.Add(this.dataGridView);
            this.Name = "FastTableVisualizerForm";
            this.Text = "FastTableVisualizerForm";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
