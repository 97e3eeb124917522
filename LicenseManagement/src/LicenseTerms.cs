using System;
using System.IO;
using System.Text;

namespace LicenseManagement
{
	/// <summary>
	/// The terms that are signed. The byte layout written by GetLicenseData and read by FromString
	/// must stay identical, or existing licences stop verifying.
	/// </summary>
	public class LicenseTerms
	{
		/// <summary>
		/// Login utilisateur pour lequel la licence est valide.
		/// </summary>
		public string UserLogin { get; set; }

		/// <summary>
		/// ID machine pour laquelle la licence est valide.
		/// </summary>
		public string MachineId { get; set; }

		/// <summary>
		/// Identifiant (email) client pour API.
		/// </summary>
		public string ClientEmail { get; set; }

		/// <summary>
		/// Nom du produit pour lequel la licence est valide.
		/// </summary>
		public string ProductName { get; set; }

		/// <summary>
		/// Date de début de la licence.
		/// </summary>
		public DateTime StartDate { get; set; }

		/// <summary>
		/// Date de fin de la licence.
		/// </summary>
		public DateTime EndDate { get; set; }

		/// <summary>
		/// Retourne les termes de la licence sous forme d'une chaîne encodée en Base64.
		/// </summary>
		public string GetLicenseString()
		{
			return Convert.ToBase64String(GetLicenseData());
		}

		/// <summary>
		/// Retourne les termes de la licence sous forme d'un tableau de bytes.
		/// </summary>
		public byte[] GetLicenseData()
		{
			// leaveOpen lets the stream be read after the writer is disposed. Flush before ToArray
			// so no buffered bytes are left out.
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				// Null is written as an empty string, so after a round trip every null string
				// comes back as "". Each string gets a 7-bit length prefix: "abc" becomes 0x03
				// followed by three UTF-8 bytes.
				writer.Write(UserLogin ?? string.Empty);
				writer.Write(MachineId ?? string.Empty);
				writer.Write(ClientEmail ?? string.Empty);
				writer.Write(ProductName ?? string.Empty);
				// Only the ticks are stored, so DateTimeKind is lost and FromString returns dates
				// with Kind Unspecified.
				writer.Write(StartDate.Ticks);
				writer.Write(EndDate.Ticks);
				writer.Flush();
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Takes the Base64 text, not raw bytes. Reads the fields in the same order they were
		/// written, and throws EndOfStreamException on truncated data.
		/// </summary>
		internal static LicenseTerms FromString(string licenseTerms)
		{
			using (var stream = new MemoryStream(Convert.FromBase64String(licenseTerms)))
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
			{
				return new LicenseTerms
				{
					UserLogin = reader.ReadString(),
					MachineId = reader.ReadString(),
					ClientEmail = reader.ReadString(),
					ProductName = reader.ReadString(),
					StartDate = new DateTime(reader.ReadInt64()),
					EndDate = new DateTime(reader.ReadInt64())
				};
			}
		}

		/// <summary>
		/// Retourne les termes de la licence sous forme de chaîne lisible par un humain.
		/// </summary>
		public override string ToString()
		{
			// DateTime.MaxValue is shown as "Perpetual" instead of a date.
			var endDate = EndDate == DateTime.MaxValue ? "Perpetual" : EndDate.ToString("dd/MM/yyyy");
			var terms = new StringBuilder();
			terms.Append("User Login : " + UserLogin + Environment.NewLine);
			terms.Append("Machine ID : " + MachineId + Environment.NewLine);
			terms.Append("Client Email : " + ClientEmail + Environment.NewLine);
			terms.Append("Product : " + ProductName + Environment.NewLine);
			terms.Append($"Start Date : {StartDate:dd/MM/yyyy}{Environment.NewLine}");
			terms.Append("End Date : " + endDate + Environment.NewLine);
			return terms.ToString();
		}
	}
}
