using System;
using System.Threading;
using System.Threading.Tasks;
using DravoRio.Core.Auth;
using Windows.Security.Credentials;

namespace DravoRio.App.Services
{
    /// <summary>The session token in Windows' credential vault, one entry for the app.</summary>
    internal sealed class CredentialVaultTokenStore : ITokenStore
    {
        private const string Resource = "DravoRio";
        private const string UserName = "session";
        /// <summary>HRESULT_FROM_WIN32(ERROR_NOT_FOUND), what the vault throws for a missing entry.</summary>
        private const int ElementNotFound = unchecked((int)0x80070490);
        private readonly PasswordVault vault = new();

        public Task<string?> GetAsync(CancellationToken cancellationToken = default)
        {
            var credential = Find();
            credential?.RetrievePassword();
            return Task.FromResult(credential?.Password);
        }

        /// <summary>Adding an entry with the same resource and user name replaces it.</summary>
        public Task SaveAsync(string token, CancellationToken cancellationToken = default)
        {
            vault.Add(new PasswordCredential(Resource, UserName, token));
            return Task.CompletedTask;
        }

        public Task ClearAsync(CancellationToken cancellationToken = default)
        {
            if (Find() is { } credential)
            {
                vault.Remove(credential);
            }

            return Task.CompletedTask;
        }

        private PasswordCredential? Find()
        {
            try
            {
                return vault.Retrieve(Resource, UserName);
            }
            catch (Exception exception) when (exception.HResult == ElementNotFound)
            {
                return null;
            }
        }
    }
}
