// Stand-in for the application that the updater launches: it only says that it ran.
using System;

class App
{
	static void Main()
	{
		Console.WriteLine("Stand-in application ran.");
	}
}
