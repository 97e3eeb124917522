using System.Text.Json;

namespace LicenseManagement
{
	/// <summary>
	/// Holds a signed licence: LicenseTerms is the Base64 of the binary terms and Signature is the
	/// Base64 of the DSA signature over those exact bytes.
	/// </summary>
	public class License
	{
		/// <summary>
		/// Any change to this string, even re-encoding the same bytes differently, makes
		/// verification fail.
		/// </summary>
		public string LicenseTerms { get; set; }
		public string Signature { get; set; }

		/// <summary>
		/// Sérialise la licence en JSON.
		/// </summary>
		/// <returns>La représentation JSON de la licence.</returns>
		public string SerializeToJson()
		{
			// Both properties are plain strings, so the JSON round-trips them unchanged and keeps
			// the signature valid.
			return System.Text.Json.JsonSerializer.Serialize(this);
		}

		/// <summary>
		/// Désérialise une licence depuis JSON.
		/// </summary>
		/// <param name="json">La chaîne JSON.</param>
		/// <returns>L'objet License.</returns>
		public static License DeserializeFromJson(string json)
		{
			return System.Text.Json.JsonSerializer.Deserialize<License>(json);
		}

		/// <summary>
		/// Retourne la licence sous forme de texte (pour copier/coller ou enregistrement).
		/// </summary>
		public override string ToString()
		{
			// For display only; DeserializeFromJson does not read this format.
			return "Terms=" + LicenseTerms + System.Environment.NewLine 
				+ System.Environment.NewLine 
				+ "Signature=" + Signature;
		}
	}
}
