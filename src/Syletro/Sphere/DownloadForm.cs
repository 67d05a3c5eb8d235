using System.Drawing;
using System.Windows.Forms;

namespace Syletro.Sphere
{
	/// <summary>
	/// Окно отображения хода загрузки файла
	/// </summary>
	public class DownloadForm : Form
	{
		#region Константы

		/// <summary>
		/// Значение индикатора при завершённой загрузке
		/// </summary>
		private const int MaxProgress = 1000;

		#endregion

		#region Поля

		/// <summary>
		/// Надпись с именем загружаемого файла
		/// </summary>
		private readonly Label _nameLabel;

		/// <summary>
		/// Индикатор хода загрузки
		/// </summary>
		private readonly ProgressBar _progressBar;

		#endregion

		#region Конструкторы

		public DownloadForm()
		{
			_nameLabel = new Label { Location = new Point(12, 12), Size = new Size(360, 20), AutoEllipsis = true };
			_progressBar = new ProgressBar { Location = new Point(12, 40), Size = new Size(360, 23), Minimum = 0, Maximum = MaxProgress };

			Text = @"Загрузка";
			ClientSize = new Size(384, 75);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			MinimizeBox = false;
			ControlBox = false;
			Controls.Add(_nameLabel);
			Controls.Add(_progressBar);
		}

		#endregion

		#region Методы

		/// <summary>
		/// Устанавливает отображаемое имя загрузки
		/// </summary>
		/// <param name="name">Имя загрузки</param>
		public void SetName(string name)
		{
			_nameLabel.Text = name;
		}

		/// <summary>
		/// Устанавливает ход загрузки
		/// </summary>
		/// <param name="value">Значение от 0 до 1000</param>
		public void SetProgress(int value)
		{
			_progressBar.Value = value;
		}

		#endregion
	}
}
