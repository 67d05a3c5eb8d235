using System;
using Syletro.Sphere;

namespace ExampleClient
{
	/// <summary>
	/// Делает то же, что COM-клиент: создаёт загрузчик и загружает модуль по имени и версии
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: ExampleClient.exe <name> <version>");
				return 2;
			}

			var loader = new Loader();
			Console.WriteLine("Loader version: {0}", loader.Version);
			try
			{
				object module = loader.LoadModule(args[0], args[1]);
				Console.WriteLine("{0}: {1}", module.GetType().FullName, module);
				return 0;
			}
			catch (Exception exception)
			{
				Console.WriteLine(exception.Message);
				return 1;
			}
		}
	}
}
