using System;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Cryptography;

namespace LicenseManagement
{
	/// <summary>
	/// Issues and checks licences. Only the holder of the private key can create them; the public
	/// key is enough to check them.
	/// </summary>
	public static class LicenseManager
	{
		public const string ProductBasicAddin = "ValviBex.Addin";
		public const string ProductBasicApi = "ValviBex.Api";
		public const string ProductPremium = "ValviBex.Premium";

		/// <summary>
		/// Premium is listed in both arrays, so one Premium licence passes the add-in checks and
		/// the API checks.
		/// </summary>
		private static readonly string[] AddinProducts = new[] { ProductBasicAddin, ProductPremium };
		private static readonly string[] ApiProducts = new[] { ProductBasicApi, ProductPremium };

		/// <summary>
		/// Fonction utilisée par le fournisseur de licences et permettant de générer une nouvelle licence pour le logiciel ValviBex Addin.
		/// </summary>
		/// <param name="userLogin">Le login de l'utilisateur pour lequel la licence est créée.</param>
		/// <param name="machineId">L'UUID de la machine.</param>
		/// <param name="productName">Le nom du produit pour lequel s'applique cette licence.</param>
		/// <param name="startDate">La date de début.</param>
		/// <param name="endDate">La date de fin.</param>
		/// <param name="privateKey">La clé privée du fournisseur.</param>
		/// <returns>La license créée sous forme d'objet <see cref="License"/>.</returns>
		public static License CreateAddinLicense(
			string userLogin, string machineId, string productName, 
			DateTime startDate, DateTime endDate, string privateKey)
		{
			// ClientEmail is left null here and is written as an empty string when the terms are
			// signed.
			var terms = new LicenseTerms
			{
				UserLogin = userLogin,
				MachineId = machineId,
				ProductName = productName,
				StartDate = startDate,
				EndDate = endDate
			};
			return SignLicense(terms, privateKey);
		}

		/// <summary>
		/// Create an API license. ClientEmail is the client identifier.
		/// </summary>
		public static License CreateApiLicense(string clientEmail, string productName, DateTime startDate, DateTime endDate, string privateKey)
		{
			// UserLogin and MachineId are left null, so this licence never matches a user or
			// machine in the add-in checks unless the login being compared is also null.
			var terms = new LicenseTerms
			{
				ClientEmail = clientEmail,
				ProductName = productName,
				StartDate = startDate,
				EndDate = endDate
			};
			return SignLicense(terms, privateKey);
		}

		/// <summary>
		/// privateKey is a DSA key in XML form and must include the private part, or SignData
		/// throws.
		/// </summary>
		private static License SignLicense(LicenseTerms terms, string privateKey)
		{
			var provider = new DSACryptoServiceProvider();
			provider.FromXmlString(privateKey);
			// These bytes are signed as they are and stored in Base64. The verifier decodes that
			// same Base64, so the field order in GetLicenseData is part of the licence format.
			var licenseData = terms.GetLicenseData();
			var signature = provider.SignData(licenseData);
			return new License
			{
				LicenseTerms = Convert.ToBase64String(licenseData),
				Signature = Convert.ToBase64String(signature)
			};
		}

		/// <summary>
		/// Fonction pour obtenir l'objet <see cref="LicenseTerms"/> depuis une licence donnée, après vérification de la signature du fichier.
		/// </summary>
		/// <param name="license">La license.</param>
		/// <param name="publicKey">La clé publique du fournisseur permettant de vérifier la signature du fichier.</param>
		/// <returns>Le <see cref="LicenseTerms"/> contenu dans la licence sous forme d'objet <see cref="LicenseTerms"/>.</returns>
		public static LicenseTerms GetLicenseTerms(License license, string publicKey)
		{
			// publicKey is the XML of the matching DSA public key; a malformed key makes
			// FromXmlString throw.
			var provider = new DSACryptoServiceProvider();
			provider.FromXmlString(publicKey);

			// Invalid Base64 in either field throws FormatException before any check is made.
			var licenseData = Convert.FromBase64String(license.LicenseTerms);
			var signature = Convert.FromBase64String(license.Signature);

			// The signature is checked before the terms are parsed, so unsigned bytes never reach
			// FromString.
			if (provider.VerifyData(licenseData, signature))
			{
				return LicenseTerms.FromString(license.LicenseTerms);
			}

			// The callers below turn this into LicenseStatus.Error with this message.
			throw new SecurityException("Signature Not Verified");
		}

		/// <summary>
		/// Fonction permettant de valider le fichier de licence pour un utilisateur/machine/produit courant.
		/// </summary>
		/// <param name="license">La licence.</param>
		/// <param name="publicKey">La clé publique du fournisseur permettant de vérifier la signature du fichier.</param>
		/// <param name="productName">Le nom du produit pour lequel la validation a lieu.</param>
		/// <returns>Résultat de la fonction sous forme d'objet <see cref="LicenseStatusInformation"/> qui indique si la licence est valide
		/// ainsi qu'un message décrivant le status de la licence.</returns>
		public static LicenseStatusInformation GetLicenseInformation(License license, string publicKey, string productName)
		{
			// Every exception, including a failed signature, becomes an Error status, so this
			// method only returns and never throws.
			try
			{
				var licenseTerms = GetLicenseTerms(license, publicKey);

				// The checks run in a fixed order and the first failure is reported. A licence for
				// the wrong user and also expired reports InvalidForCurrentUser.
				if (string.Compare(licenseTerms.UserLogin, Environment.UserName, StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForCurrentUser,
						Message = "La licence utilisée ne correspond pas au login de l'utilisateur courant."
					};
				}

				// Ordinal, case-sensitive comparison of the machine ID, unlike the login
				// comparison above.
				if (licenseTerms.MachineId != CurrentMachineId)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForCurrentMachine,
						Message = "La licence utilisée ne correspond pas à l'ID machine courante."
					};
				}

				if (!AddinProducts.Contains(licenseTerms.ProductName))
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForGivenProduct,
						Message = "La licence utilisée ne correspond pas à ce produit."
					};
				}

				// Dates are compared with today's local date at midnight. StartDate equal to today
				// is accepted.
				if (licenseTerms.StartDate > DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.NotStartedYet,
						Message = "La licence utilisée n'a pas encore commencé."
					};
				}

				// EndDate equal to today is still valid. An EndDate of today 15:00 is not earlier
				// than today 00:00, so it also passes.
				if (licenseTerms.EndDate < DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.Expired,
						Message = "La licence utilisée a expiré."
					};
				}

				// DateTime.MaxValue is the marker for a licence without an end date.
				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Valid,
					Message = "Licence valable jusqu'au " + 
								(licenseTerms.EndDate == DateTime.MaxValue ? "Perpetuelle" : licenseTerms.EndDate.ToString("dd/MM/yyyy")) + "."
				};
			}
			catch (Exception ex)
			{
				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Error,
					Message = ex.Message
				};
			}
		}

		/// <summary>
		/// Validate license for API usage based on client email and product.
		/// </summary>
		public static LicenseStatusInformation GetLicenseInformationForApi(License license, string publicKey, string clientEmail)
		{
			try
			{
				var licenseTerms = GetLicenseTerms(license, publicKey);

				if (string.Compare(licenseTerms.ClientEmail, clientEmail, StringComparison.OrdinalIgnoreCase) != 0)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForCurrentUser,
						Message = "The license does not match the provided client email."
					};
				}

				if (!ApiProducts.Contains(licenseTerms.ProductName))
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForGivenProduct,
						Message = "The license does not grant access to the API."
					};
				}

				// Same date rules as the add-in checks: both bounds are inclusive at day level.
				if (licenseTerms.StartDate > DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.NotStartedYet,
						Message = "The license has not started yet."
					};
				}

				if (licenseTerms.EndDate < DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.Expired,
						Message = "The license has expired."
					};
				}

				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Valid,
					Message = "License valid until " + (licenseTerms.EndDate == DateTime.MaxValue ? "Perpetual" : licenseTerms.EndDate.ToString("dd/MM/yyyy")) + "."
				};
			}
			catch (Exception ex)
			{
				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Error,
					Message = ex.Message
				};
			}
		}

		/// <summary>
		/// Fonction pour obtenir l'objet <see cref="LicenseStatusInformation"/> pour un utilisateur et machine donnés (et non un utilisateur et machine courants) en paramètres.
		/// </summary>
		/// <param name="license">La license.</param>
		/// <param name="publicKey">La clé publique du fournisseur permettant de vérifier la signature du fichier.</param>
		/// <returns>Le <see cref="LicenseStatusInformation"/> valide pour l'utilisateur et machine donnés en paramètres.</returns>
		public static LicenseStatusInformation GetLicenseInformation(License license, string publicKey, string userLogin, string machineId)
		{
			// Same checks as the current-user overload, but against the given login and machine ID
			// instead of the environment.
			try
			{
				var licenseTerms = GetLicenseTerms(license, publicKey);

				if (string.Compare(licenseTerms.UserLogin, userLogin, StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForCurrentUser,
						Message = "La licence utilisée ne correspond pas au login de l'utilisateur donné."
					};
				}

				// Exact ordinal match; a null machineId matches only a licence whose stored ID is
				// null, and stored IDs are never null after parsing.
				if (licenseTerms.MachineId != machineId)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForCurrentMachine,
						Message = "La licence utilisée ne correspond pas à l'ID machine donné."
					};
				}

				if (!AddinProducts.Contains(licenseTerms.ProductName))
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.InvalidForGivenProduct,
						Message = "La licence utilisée ne correspond pas au produit donné."
					};
				}

				if (licenseTerms.StartDate > DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.NotStartedYet,
						Message = "La licence utilisée n'a pas encore commencé."
					};
				}

				if (licenseTerms.EndDate < DateTime.Today)
				{
					return new LicenseStatusInformation
					{
						LicenseStatus = LicenseStatus.Expired,
						Message = "La licence utilisée a expiré."
					};
				}

				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Valid,
					Message = "Licence valable jusqu'au " +
								(licenseTerms.EndDate == DateTime.MaxValue ? "Perpetuelle" : licenseTerms.EndDate.ToString("dd/MM/yyyy")) + "."
				};
			}
			catch (Exception ex)
			{
				return new LicenseStatusInformation
				{
					LicenseStatus = LicenseStatus.Error,
					Message = ex.Message
				};
			}
		}

		/// <summary>
		/// Fonction retournant une chaîne unique identifiant le hardware sur lequel s'exécute l'addin.
		/// </summary>
		public static string CurrentMachineId
		{
			// Queries WMI on every access, so cache the value if it is read often.
			get
			{
				// Only the first row is used. Returns an empty string when there is no row or its
				// UUID is null.
				using (var mos = new ManagementObjectSearcher(
					"SELECT UUID FROM Win32_ComputerSystemProduct"))
				{
					foreach (ManagementObject mo in mos.Get())
					{
						return mo["UUID"]?.ToString() ?? string.Empty;
					}
				}
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// La classe définit les informations d'une licence.
	/// </summary>
	public class LicenseStatusInformation
	{
		/// <summary>
		/// Retourne le status de la licence.
		/// </summary>
		public LicenseStatus LicenseStatus { get; set; }

		/// <summary>
		/// Retourne un message décrivant le status de la licence.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Retourne <c>True</c> si la licence est valide, <c>false</c> sinon.
		/// </summary>
		public bool IsValid => LicenseStatus == LicenseStatus.Valid;
	}

	/// <summary>
	/// The numeric values follow the declaration order, so reordering them changes any stored or
	/// compared integer values.
	/// </summary>
	public enum LicenseStatus
	{
		/// <summary>
		/// Licence valide.
		/// </summary>
		Valid,

		/// <summary>
		/// Licence pas valide pour le login utilisateur courant.
		/// </summary>
		InvalidForCurrentUser,

		/// <summary>
		/// Licence pas valide pour la machine courante.
		/// </summary>
		InvalidForCurrentMachine,

		/// <summary>
		/// Licence pas valide pour l'addin en cours d'exécution.
		/// </summary>
		InvalidForGivenProduct,

		/// <summary>
		/// La licence n'a pas encore commencé.
		/// </summary>
		NotStartedYet,

		/// <summary>
		/// La licence a expirée.
		/// </summary>
		Expired,

		/// <summary>
		/// Une erreur générale a eu lieu.
		/// </summary>
		Error
	}
}
