/*
 * Runs one sequence of trace calls through two LogTracer instances. The first writes plain text
 * with debug lines on. The second encrypts each line with a key and has debug off. StopLog is
 * called on each before their files are read, then the plain file is printed as is and the secret
 * file line by line after decryption.
 */
using System;
using System.IO;
using LogTracerPack;

// Writes a plain and an encrypted log in the folder given, then prints both.
string folder = args.Length > 0 ? args[0] : ".";
Directory.CreateDirectory(folder);
string plainFile = Path.Combine(folder, "example.log");
string secretFile = Path.Combine(folder, "example_secret.log");

var plain = new LogTracer(plainFile, true, true);
var secret = new LogTracer(secretFile, true, false, "example key");
foreach (LogTracer log in new[] { plain, secret })
{
	log.Trace_Start("service started");
	log.Trace_Information("user anna logged in");
	log.Trace_Debug("cache warmed");
	log.Trace_Warning("disk almost full");
	log.Trace_Error("password check failed");
	log.Trace_New_Line();
	log.Trace_Stop("service stopped");
	log.StopLog();
}

Console.WriteLine("== " + plainFile);
Console.WriteLine(File.ReadAllText(plainFile));
Console.WriteLine("== " + secretFile + " (decrypted)");
// The key must equal the one given to secret, because a Crypt with another key hands each line
// back unchanged.
Crypt crypt = new Crypt("example key");
foreach (string line in File.ReadAllLines(secretFile))
	Console.WriteLine(crypt.DecryptString(line));
