// Stand-in for the equipment database: the folder named by the environment variable EQUIPMENT_DB, each
// file a product (its name without extension) holding that product's symbol text. No folder, no products.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class EquipmentDatabase
{
	private static string[] Files()
	{
		string folder = Environment.GetEnvironmentVariable("EQUIPMENT_DB");
		return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
	}

	internal static List<string> Products()
	{
		return Files().Select(Path.GetFileNameWithoutExtension).OrderBy(name => name, StringComparer.Ordinal).ToList();
	}

	internal static string Symbol(string product)
	{
		string file = Files().FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == product);
		return file == null ? null : File.ReadAllText(file);
	}
}
