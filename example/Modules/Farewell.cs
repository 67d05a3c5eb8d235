namespace ExampleModules
{
	/// <summary>
	/// Модуль-пример: прощание
	/// </summary>
	public class Farewell
	{
		public override string ToString()
		{
			return "Goodbye from the Farewell module";
		}
	}
}
