/*
 * Builds a bordered panel with a name box and a category drop-down, placed at fixed pixel
 * positions. Setting the DBHelper property stores the archive and refills the drop-down from its
 * GetCategories list. The choices therefore always follow whichever archive was assigned last.
 * Nothing is loaded until that property is set.
 */
using System;
using System.Windows.Forms;
using DataLayer;

namespace HomeDMS
{
    /// <summary>
    /// A new document's name and category. Docked to the top, so that each new panel stacks.
    /// </summary>
    public class DocumentControl : UserControl
    {
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.TextBox nameText;
        private System.Windows.Forms.Label categoryLabel;
        private System.Windows.Forms.ComboBox categoryCombo;

        private DBHelper _dbhelper;

        public DocumentControl()
        {
            this.nameLabel = new System.Windows.Forms.Label();
            this.nameText = new System.Windows.Forms.TextBox();
            this.categoryLabel = new System.Windows.Forms.Label();
            this.categoryCombo = new System.Windows.Forms.ComboBox();

            this.nameLabel.Location = new System.Drawing.Point(3, 6);
            this.nameLabel.Size = new System.Drawing.Size(60, 20);
            this.nameLabel.Text = "Name";
            this.nameText.Location = new System.Drawing.Point(66, 3);
            this.nameText.Size = new System.Drawing.Size(200, 20);
            this.categoryLabel.Location = new System.Drawing.Point(3, 33);
            this.categoryLabel.Size = new System.Drawing.Size(60, 20);
            this.categoryLabel.Text = "Category";
            // DropDownList lets the user pick only from the loaded categories and not type a new
            // one.
            this.categoryCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.categoryCombo.Location = new System.Drawing.Point(66, 30);
            this.categoryCombo.Size = new System.Drawing.Size(200, 21);

            this.Controls.AddRange(new Control[] { this.nameLabel, this.nameText, this.categoryLabel, this.categoryCombo });
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Dock = System.Windows.Forms.DockStyle.Top;
            // The combo box ends at y = 30 + 21 = 51, so a height of 58 leaves a small margin
            // below it inside the border.
            this.Height = 58;
        }

        /// <summary>
        /// The open archive; its categories fill the drop-down.
        /// </summary>
        public DBHelper DBHelper
        {
            get { return _dbhelper; }
            set
            {
                _dbhelper = value;
                // The list is cleared before the null check, so assigning null leaves the
                // drop-down empty instead of showing the previous archive's categories.
                categoryCombo.Items.Clear();
                if (_dbhelper != null)
                {
                    foreach (Category category in _dbhelper.GetCategories())
                    {
                        // Only the name is added as the item, so a selection reads back as a plain
                        // string, and two categories with the same name appear twice.
                        categoryCombo.Items.Add(category.Name);
                    }
                }
            }
        }
    }
}
