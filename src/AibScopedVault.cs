/*
 * Wraps the catalog's secured vault for one AIB call. Certificate paths containing an underscore
 * are first remapped through system parameters, and an empty resulting path yields a non-existing
 * placeholder secret instead of a vault lookup. Password lookups pass straight through to the
 * catalog vault.
 */
using System;
using System.Collections.Immutable;
using Telvovio.General;

namespace Telvovio.Aib.Server {
	public sealed class AibScopedVault : IGSecuredVault, IGConfigurable {

		private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
		private readonly IGSystemConfiguration SystemConfiguration;
		private readonly IAibCallContext AibCallContext;

		/// <summary>
		/// Resolved from the catalog on each use, so the wrapped vault is whichever one is
		/// registered at call time.
		/// </summary>
		private IGSecuredVault Vault => GComponentCatalog.Mediate<IGSecuredVault>();

		public AibScopedVault(IGSystemConfiguration systemConfiguration, IAibCallContext aibCallContext) {
			SystemConfiguration = systemConfiguration;
			AibCallContext = aibCallContext;
		}

		string IGSecuredVault.Name => "AIB scoped vault";

		string IGSecuredVault.Id => $"AIB.Scoped({AibCallContext.Module}) => {Vault.Id}";

		/// <summary>
		/// Example: "a_b" is looked up as a system parameter with an empty default; if nothing is
		/// mapped, certPath is "" and a GNullCertificateSecret for "a_b" is returned. A path
		/// without an underscore is passed to the vault unchanged, and an empty path also yields
		/// the placeholder.
		/// </summary>
		ICertificateSecret IGSecuredVault.GetCertificateSecret(string path) {
			string certPath;
			if (path.Contains("_")) {
				// gins parameter use gins parameter from config by setting mapping in catalog
				certPath = SystemConfiguration.GetSystemParameter(path, "");
				Logger.Info("CATALOG-Secret GINIS({path}) => AIB({aibPath})", path, certPath);
			} else {
				certPath = path;
				Logger.Info("REQUEST-Secret GINIS({path}) => AIB({aibPath})", path, certPath);
			}
			if (string.IsNullOrEmpty(certPath)) {
				return new GNullCertificateSecret(path, this);
			} else {
				return Vault.GetCertificateSecret(certPath);
			}
		}

		IPasswordSecret IGSecuredVault.GetPasswordSecret(string path) {
			return Vault.GetPasswordSecret(path);
		}

		void IGConfigurable.Configure(object dependency) {
			// Any other dependency type is ignored and the secrets stay as they were.
			if (dependency is ImmutableArray<ISecret> secrets) {
				Secrets = secrets;
			}
		}

		private ImmutableArray<ISecret> Secrets;
	}


	/// <summary>
	/// Represents a null pattern for Certificate Secret
	/// </summary>
	/// <remarks>
	/// Do not throw if somebody requests Certificate. It should IsExisting check first
	/// </remarks>
	sealed class GNullCertificateSecret : ICertificateSecret {

		private readonly IGSecuredVault Vault;

		internal GNullCertificateSecret(string path, IGSecuredVault vault) {
			Path = path;
			Vault = vault;
		}

		/// <summary>
		/// Accessing the certificate throws with the requested path, so callers need to check
		/// Exists first.
		/// </summary>
		System.Security.Cryptography.X509Certificates.X509Certificate2 ICertificateSecret.Certificate => throw new ArgumentException("Certificate: " + Path + " not found in AIB store");

		SecretScope ISecret.Scope => SecretScope.AibModuleScoped;

		string ISecret.VaultId => Vault.Id;

		bool ICertificateSecret.IsCertificateDateValid => false;

		public string Path { get; }

		bool IExistable.Exists => false;

		void IDisposable.Dispose() {
		}
	}
}
