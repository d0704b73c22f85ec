using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;

namespace DataServiceConnection
{
    internal static class StorageAccount
    {
        /// <summary>
        /// The account named devstoreaccount1 is the local storage emulator; any other is an Azure account.
        /// </summary>
        public static CloudStorageAccount Get(string account, byte[] key)
        {
            return account == "devstoreaccount1"
                ? CloudStorageAccount.DevelopmentStorageAccount
                : new CloudStorageAccount(new StorageCredentials(account, key), true);
        }
    }
}
