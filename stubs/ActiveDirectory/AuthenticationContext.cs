// Stand-in for Azure AD sign-in (ADAL 2.x, Microsoft.IdentityModel.Clients.ActiveDirectory): the
// sign-in service can't be reached here and no registry serves the 2.x synchronous API. It issues
// a token made from the call's tenant, client id and resource; it checks no credential.
using System;
using System.Text;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class ClientCredential
    {
        public string ClientId { get; private set; }

        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
        }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
    }

    public class AuthenticationContext
    {
        private readonly string m_sAuthority;

        public AuthenticationContext(string authority)
        {
            m_sAuthority = authority;
        }

        public AuthenticationResult AcquireToken(string resource, ClientCredential clientCredential)
        {
            string sTenant = m_sAuthority.TrimEnd('/');
            sTenant = sTenant.Substring(sTenant.LastIndexOf('/') + 1);
            string sClaims = string.Format("{0}|{1}|{2}", sTenant, clientCredential.ClientId, resource);
            return new AuthenticationResult { AccessToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(sClaims)) };
        }
    }
}
