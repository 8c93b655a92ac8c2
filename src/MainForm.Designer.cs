namespace OfflineApplication.DbCreatorApp
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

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
            this._connectionStringTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this._createButton = new System.Windows.Forms.Button();
            this.dbBuilder = new System.ComponentModel.BackgroundWorker();
            this._updateButton = new System.Windows.Forms.Button();
            this.dbUpdater = new System.ComponentModel.BackgroundWorker();
            this._pathToConfigFileDialog = new System.Windows.Forms.OpenFileDialog();
            this._dbTypeComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _connectionStringTextBox
            // 
            this._connectionStringTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._connectionStringTextBox.Location = new System.Drawing.Point(16, 34);
            this._connectionStringTextBox.Multiline = true;
            this._connectionStringTextBox.Name = "_connectionStringTextBox";
            this._connectionStringTextBox.Size = new System.Drawing.Size(561, 221);
            this._connectionStringTextBox.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(134, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Строка соединения с БД";
            // 
            // _createButton
            // 
            this._createButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._createButton.Location = new System.Drawing.Point(16, 341);
            this._createButton.Name = "_createButton";
            this._createButton.Size = new System.Drawing.Size(243, 23);
            this._createButton.TabIndex = 2;
            this._createButton.Text = "Создать структуру БД";
            this._createButton.UseVisualStyleBackColor = true;
            this._createButton.Click += new System.EventHandler(this._createButton_Click);
            // 
            // _updateButton
            // 
            this._updateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._updateButton.Location = new System.Drawing.Point(265, 341);
            this._updateButton.Name = "_updateButton";
            this._updateButton.Size = new System.Drawing.Size(243, 23);
            this._updateButton.TabIndex = 3;
            this._updateButton.Text = "Обновить БД до последней версии";
            this._updateButton.UseVisualStyleBackColor = true;
            this._updateButton.Click += new System.EventHandler(this._updateButton_Click);
            // 
            // _pathToConfigFileDialog
            // 
            this._pathToConfigFileDialog.FileName = "_pathToConfigFileDialog";
            this._pathToConfigFileDialog.Filter = "XML Configuration|*.xml";
            this._pathToConfigFileDialog.RestoreDirectory = true;
            // 
            // _dbTypeComboBox
            // 
            this._dbTypeComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._dbTypeComboBox.FormattingEnabled = true;
            this._dbTypeComboBox.Items.AddRange(new object[] {
            "БД Firebird",
            "БД Microsoft SQL"});
            this._dbTypeComboBox.Location = new System.Drawing.Point(67, 311);
            this._dbTypeComboBox.Name = "_dbTypeComboBox";
            this._dbTypeComboBox.Size = new System.Drawing.Size(510, 21);
            this._dbTypeComboBox.TabIndex = 7;
            this._dbTypeComboBox.Text = "Укажите тип БД";
            this._dbTypeComboBox.SelectedIndexChanged += new System.EventHandler(this._dbTypeComboBox_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 314);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Тип БД:";
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 270);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(404, 26);
            this.label3.TabIndex = 9;
            this.label3.Text = "Для начала работы необходимо выбрать тип БД. \r\nПосле этого появится пример строки соединения с БД для выбранного типа.";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(589, 374);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._dbTypeComboBox);
            this.Controls.Add(this._updateButton);
            this.Controls.Add(this._createButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._connectionStringTextBox);
            this.Name = "MainForm";
            this.Text = "Создание структуры БД";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox _connectionStringTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button _createButton;
        private System.ComponentModel.BackgroundWorker dbBuilder;
        private System.Windows.Forms.Button _updateButton;
        private System.ComponentModel.BackgroundWorker dbUpdater;
        private System.Windows.Forms.OpenFileDialog _pathToConfigFileDialog;
        private System.Windows.Forms.ComboBox _dbTypeComboBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
    }
}
