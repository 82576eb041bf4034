namespace CourierUpdater
{
    partial class Form1
    {
        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainLabel = new System.Windows.Forms.Label();
            this.icon2 = new System.Windows.Forms.PictureBox();
            this.waitLabel = new System.Windows.Forms.Label();
            this.icon3 = new System.Windows.Forms.PictureBox();
            this.backupLabel = new System.Windows.Forms.Label();
            this.backupProgressLabel = new System.Windows.Forms.Label();
            this.icon1 = new System.Windows.Forms.PictureBox();
            this.installLabel = new System.Windows.Forms.Label();
            this.icon4 = new System.Windows.Forms.PictureBox();
            this.scriptLabel = new System.Windows.Forms.Label();
            this.currUpdateLabel = new System.Windows.Forms.Label();
            this.backupCheckBox = new System.Windows.Forms.CheckBox();
            this.updateButton = new System.Windows.Forms.Button();
            this.closeBtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.icon2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon4)).BeginInit();
            this.SuspendLayout();
            // 
            // MainLabel
            // 
            this.MainLabel.AutoSize = true;
            this.MainLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MainLabel.Location = new System.Drawing.Point(12, 9);
            this.MainLabel.Name = "MainLabel";
            this.MainLabel.Size = new System.Drawing.Size(164, 13);
            this.MainLabel.TabIndex = 1;
            this.MainLabel.Text = "Установка обновлений ПО";
            // 
            // icon2
            // 
            this.icon2.Location = new System.Drawing.Point(12, 40);
            this.icon2.Name = "icon2";
            this.icon2.Size = new System.Drawing.Size(16, 16);
            this.icon2.TabIndex = 2;
            this.icon2.TabStop = false;
            // 
            // waitLabel
            // 
            this.waitLabel.AutoSize = true;
            this.waitLabel.Location = new System.Drawing.Point(34, 41);
            this.waitLabel.Name = "waitLabel";
            this.waitLabel.Size = new System.Drawing.Size(218, 13);
            this.waitLabel.TabIndex = 3;
            this.waitLabel.Text = "Ожидание закрытия основного приложения";
            // 
            // icon3
            // 
            this.icon3.Location = new System.Drawing.Point(12, 64);
            this.icon3.Name = "icon3";
            this.icon3.Size = new System.Drawing.Size(16, 16);
            this.icon3.TabIndex = 4;
            this.icon3.TabStop = false;
            // 
            // backupLabel
            // 
            this.backupLabel.AutoSize = true;
            this.backupLabel.Location = new System.Drawing.Point(34, 65);
            this.backupLabel.Name = "backupLabel";
            this.backupLabel.Size = new System.Drawing.Size(125, 13);
            this.backupLabel.TabIndex = 5;
            this.backupLabel.Text = "Резервное копирование";
            // 
            // backupProgressLabel
            // 
            this.backupProgressLabel.AutoSize = true;
            this.backupProgressLabel.Location = new System.Drawing.Point(200, 65);
            this.backupProgressLabel.Name = "backupProgressLabel";
            this.backupProgressLabel.Size = new System.Drawing.Size(0, 13);
            this.backupProgressLabel.TabIndex = 6;
            this.backupProgressLabel.Text = "";
            // 
            // icon1
            // 
            this.icon1.Location = new System.Drawing.Point(12, 88);
            this.icon1.Name = "icon1";
            this.icon1.Size = new System.Drawing.Size(16, 16);
            this.icon1.TabIndex = 7;
            this.icon1.TabStop = false;
            // 
            // installLabel
            // 
            this.installLabel.AutoSize = true;
            this.installLabel.Location = new System.Drawing.Point(34, 89);
            this.installLabel.Name = "installLabel";
            this.installLabel.Size = new System.Drawing.Size(160, 13);
            this.installLabel.TabIndex = 8;
            this.installLabel.Text = "Поиск и установка обновлений";
            // 
            // icon4
            // 
            this.icon4.Location = new System.Drawing.Point(12, 112);
            this.icon4.Name = "icon4";
            this.icon4.Size = new System.Drawing.Size(16, 16);
            this.icon4.TabIndex = 9;
            this.icon4.TabStop = false;
            // 
            // scriptLabel
            // 
            this.scriptLabel.AutoSize = true;
            this.scriptLabel.Location = new System.Drawing.Point(34, 113);
            this.scriptLabel.Name = "scriptLabel";
            this.scriptLabel.Size = new System.Drawing.Size(165, 13);
            this.scriptLabel.TabIndex = 10;
            this.scriptLabel.Text = "Исполнение скрипта обновления";
            // 
            // currUpdateLabel
            // 
            this.currUpdateLabel.AutoEllipsis = true;
            this.currUpdateLabel.Location = new System.Drawing.Point(12, 142);
            this.currUpdateLabel.Name = "currUpdateLabel";
            this.currUpdateLabel.Size = new System.Drawing.Size(396, 13);
            this.currUpdateLabel.TabIndex = 20;
            // 
            // backupCheckBox
            // 
            this.backupCheckBox.AutoSize = true;
            this.backupCheckBox.Location = new System.Drawing.Point(15, 166);
            this.backupCheckBox.Name = "backupCheckBox";
            this.backupCheckBox.Size = new System.Drawing.Size(200, 17);
            this.backupCheckBox.TabIndex = 21;
            this.backupCheckBox.Text = "Не выполнять резервное копирование";
            this.backupCheckBox.UseVisualStyleBackColor = true;
            // 
            // updateButton
            // 
            this.updateButton.Location = new System.Drawing.Point(252, 194);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(75, 23);
            this.updateButton.TabIndex = 22;
            this.updateButton.Text = "Обновить";
            this.updateButton.UseVisualStyleBackColor = true;
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            // 
            // closeBtn
            // 
            this.closeBtn.Location = new System.Drawing.Point(333, 194);
            this.closeBtn.Name = "closeBtn";
            this.closeBtn.Size = new System.Drawing.Size(75, 23);
            this.closeBtn.TabIndex = 23;
            this.closeBtn.Text = "Закрыть";
            this.closeBtn.UseVisualStyleBackColor = true;
            this.closeBtn.Click += new System.EventHandler(this.closeBtn_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(420, 229);
            this.Controls.Add(this.closeBtn);
            this.Controls.Add(this.updateButton);
            this.Controls.Add(this.backupCheckBox);
            this.Controls.Add(this.currUpdateLabel);
            this.Controls.Add(this.scriptLabel);
            this.Controls.Add(this.icon4);
            this.Controls.Add(this.installLabel);
            this.Controls.Add(this.icon1);
            this.Controls.Add(this.backupProgressLabel);
            this.Controls.Add(this.backupLabel);
            this.Controls.Add(this.icon3);
            this.Controls.Add(this.waitLabel);
            this.Controls.Add(this.icon2);
            this.Controls.Add(this.MainLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Утилита обновления";
            ((System.ComponentModel.ISupportInitialize)(this.icon2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.icon4)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Label MainLabel;
        public System.Windows.Forms.PictureBox icon2;
        private System.Windows.Forms.Label waitLabel;
        public System.Windows.Forms.PictureBox icon3;
        private System.Windows.Forms.Label backupLabel;
        public System.Windows.Forms.Label backupProgressLabel;
        public System.Windows.Forms.PictureBox icon1;
        private System.Windows.Forms.Label installLabel;
        public System.Windows.Forms.PictureBox icon4;
        private System.Windows.Forms.Label scriptLabel;
        public System.Windows.Forms.Label currUpdateLabel;
        public System.Windows.Forms.CheckBox backupCheckBox;
        public System.Windows.Forms.Button updateButton;
        public System.Windows.Forms.Button closeBtn;
    }
}
