using System.Drawing;
using System.Windows.Forms;
using VelriFen.Properties;
using VelriFen.Utilities;

namespace VelriFen.View
{
	/// <summary>
	/// Shown while the updater looks for updates: the wait animation and what it is looking for
	/// (the support app's additional updates when the run was asked for them, /p).
	/// </summary>
	public class CheckForUpdateUC : UserControl
	{
		public CheckForUpdateUC(bool additionalUpdates)
		{
			Dock = DockStyle.Fill;
			BackColor = Color.White;
			var picture = new PictureBox
			{
				Image = Resources.wait_animation,
				SizeMode = PictureBoxSizeMode.Zoom,
				Size = new Size(64, 64),
				Location = new Point(40, 100)
			};
			var label = new Label
			{
				AutoSize = true,
				Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
				Location = new Point(120, 120),
				Text = Localization.Instance.GetTranslationFromKey(additionalUpdates ? "CheckingForAdditionalUpdates" : "CheckingForUpdates")
			};
			Controls.Add(picture);
			Controls.Add(label);
		}
	}
}
