using System.Collections.Specialized;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.Rest.Azure;

namespace VoiceAnalytics.Repository
{
    /// <summary>
    /// The secrets of the Key Vault that the KeyVaultName app setting names.
    /// </summary>
    public class KeyVaultConfig
    {
        public static KeyVaultConfig Config { get; } = new KeyVaultConfig();

        /// <summary>
        /// Copies every secret of the vault into settings under the secret's name; with no vault named there is
        /// nothing to copy.
        /// </summary>
        public void ExportTo(NameValueCollection settings)
        {
            string vaultName = settings["KeyVaultName"];
            if (string.IsNullOrEmpty(vaultName))
                return;

            var tokenProvider = new AzureServiceTokenProvider();
            using (var client = new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(tokenProvider.KeyVaultTokenCallback)))
            {
                IPage<SecretItem> page = client.GetSecretsAsync("https://" + vaultName + ".vault.azure.net/").Result;
                while (page != null)
                {
                    foreach (var item in page)
                        settings[item.Identifier.Name] = client.GetSecretAsync(item.Id).Result.Value;
                    page = page.NextPageLink != null ? client.GetSecretsNextAsync(page.NextPageLink).Result : null;
                }
            }
        }
    }
}
