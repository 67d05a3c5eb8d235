namespace ExampleModules
{
	/// <summary>
	/// Модуль-пример: приветствие
	/// </summary>
	public class Greeting
	{
		public override string ToString()
		{
			return "Hello from the Greeting module";
		}
	}
}
