// Заменитель внешнего компонента Security.Windows.Forms.UserCredentialsDialog (системный запрос
// учётных данных Windows), которого нет ни под Mono, ни в реестрах пакетов. Простое окно Windows
// Forms с теми членами, которые вызывает HttpHelper: заголовок, сообщение, имя пользователя
// (в виде DOMAIN\user задаёт и домен), скрытый пароль, кнопки OK и Отмена.
using System.Drawing;
using System.Windows.Forms;

namespace Security.Windows.Forms
{
	/// <summary>
	/// Диалог запроса имени пользователя и пароля
	/// </summary>
	public class UserCredentialsDialog : Form
	{
		#region Поля

		/// <summary>
		/// Поле имени пользователя
		/// </summary>
		private readonly TextBox _userBox;

		/// <summary>
		/// Поле пароля
		/// </summary>
		private readonly TextBox _passwordBox;

		#endregion

		#region Конструкторы

		/// <summary>
		/// Создаёт диалог
		/// </summary>
		/// <param name="target">Ресурс, для которого запрашиваются учётные данные</param>
		/// <param name="caption">Заголовок окна</param>
		/// <param name="message">Текст сообщения</param>
		/// <param name="banner">Картинка над сообщением, может быть null</param>
		public UserCredentialsDialog(string target, string caption, string message, Image banner)
		{
			var messageLabel = new Label { Location = new Point(12, 12), Size = new Size(300, 45), Text = message };
			if (!string.IsNullOrEmpty(target))
				messageLabel.Text += "\n" + target;
			var userLabel = new Label { Location = new Point(12, 66), Size = new Size(90, 20), Text = @"Пользователь:" };
			_userBox = new TextBox { Location = new Point(108, 63), Size = new Size(204, 20) };
			var passwordLabel = new Label { Location = new Point(12, 96), Size = new Size(90, 20), Text = @"Пароль:" };
			_passwordBox = new TextBox { Location = new Point(108, 93), Size = new Size(204, 20), UseSystemPasswordChar = true };
			var okButton = new Button { Location = new Point(156, 126), Size = new Size(75, 23), Text = @"OK", DialogResult = DialogResult.OK };
			var cancelButton = new Button { Location = new Point(237, 126), Size = new Size(75, 23), Text = @"Отмена", DialogResult = DialogResult.Cancel };

			Text = caption;
			ClientSize = new Size(324, 161);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			MinimizeBox = false;
			AcceptButton = okButton;
			CancelButton = cancelButton;
			Controls.AddRange(new Control[] { messageLabel, userLabel, _userBox, passwordLabel, _passwordBox, okButton, cancelButton });
		}

		#endregion

		#region Свойства

		/// <summary>
		/// Имя пользователя без домена
		/// </summary>
		public string User
		{
			get
			{
				int separator = _userBox.Text.IndexOf('\\');
				return separator < 0 ? _userBox.Text : _userBox.Text.Substring(separator + 1);
			}
		}

		/// <summary>
		/// Домен из имени вида DOMAIN\user, иначе пустая строка
		/// </summary>
		public string Domain
		{
			get
			{
				int separator = _userBox.Text.IndexOf('\\');
				return separator < 0 ? string.Empty : _userBox.Text.Substring(0, separator);
			}
		}

		#endregion

		#region Методы

		/// <summary>
		/// Возвращает введённый пароль
		/// </summary>
		public string PasswordToString()
		{
			return _passwordBox.Text;
		}

		#endregion
	}
}
