// Stand-in for the maker's licence library. It checks no signature and reads no licence: every
// licence is refused, so the plug-in stays unlicensed with it.
using System;
using System.Collections.Generic;
using LicenseManager.Models;

namespace LicenseManager.Models
{
	public class ProductFeature
	{
		public string Name { get; set; }
		public string Text { get; set; }
	}

	public class License
	{
		public List<ProductFeature> ProductFeatures { get; set; } = new List<ProductFeature>();
		public DateTime Expiration { get; set; }
	}

	public class LicStatus
	{
		public bool Licensed { get; set; }
		public bool Unlicensed => !Licensed;
	}
}

namespace LicenseManager
{
	public class LicManager
	{
		/// <summary>Checks the licence text against the public key; returns why it was refused.</summary>
		public string ValidateLicense(string license, string publicKey)
		{
			return "Validation failed: licences cannot be validated with this stand-in";
		}

		/// <summary>Reads a validated licence; there is none to read with this stand-in.</summary>
		public License LoadLicense(string license)
		{
			throw new NotSupportedException("Licences cannot be read with this stand-in");
		}
	}
}
