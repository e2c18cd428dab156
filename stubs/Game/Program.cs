// Stand-in for the game: says that it started, and from which folder.
System.Console.WriteLine("IN started from " + System.AppDomain.CurrentDomain.BaseDirectory);
