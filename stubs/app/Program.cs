// Stand-in for the «Мой контракт» client, which is not in this repository: the setup carries
// its build output as app.zip. It only prints that it started.
System.Console.WriteLine("BravoTro started");
