/*
 * Builds the outbound web proxy from configuration and attaches credentials chosen by the
 * configured proxy type. CreateWebProxy returns null when no proxy address is configured, and also
 * when building the proxy throws, in which case the error is logged. Configure applies the same
 * credential rules to an existing proxy object.
 */
using System;
using Telvovio.General;

namespace Telvovio.Aib.Server;

public sealed class AibHttpProxyFactory : IGHttpProxyFactory
{
    private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
    
    private static IAibConfig Config => GComponentCatalog.Mediate<IAibConfig>();

    private static IGSecuredVault Vault => GComponentCatalog.Mediate<IGSecuredVault>();

    System.Net.IWebProxy IGHttpProxyFactory.CreateWebProxy()
    {
        try
        {
            if (string.IsNullOrEmpty(Config.SystemProxyUrl))
                return null; // no system proxy configured

            var proxy = new System.Net.WebProxy(Config.SystemProxyScheme + "://" + Config.SystemProxyUrl);
            AddProxyCredentials(proxy);
            return proxy;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Cannot create SystemWebProxy");
            return null;
        }
    }

    private static void AddProxyCredentials(System.Net.IWebProxy proxy)
    {
        switch (Config.SystemProxyType)
        {
            default:
            case GProxyType.NotSet:
            case GProxyType.None:
                break;

            // Credentials are set only when the vault holds the "SystemProxyPassword" secret;
            // otherwise the proxy is left without credentials.
            case GProxyType.PasswordCredential:
                Vault.WhenPasswordSecretExists("SystemProxyPassword",
                    systemProxyPassword =>
                    {
                        proxy.Credentials = new System.Net.NetworkCredential(Config.SystemProxyUserName,
                            systemProxyPassword.Secret);
                    });
                break;

            case GProxyType.DefaultCredential:
                proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                break;
        }
    }


    internal static void Configure(System.Net.IWebProxy defaultWebProxy)
    {
        AddProxyCredentials(defaultWebProxy);
    } 
}
