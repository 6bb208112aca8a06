using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Models.Auth
{
    /// <summary>OpenID discovery document served to clients (snake_case on the wire).</summary>
    public class OpenIdConfiguration
    {
        public string Issuer { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string JwksUri { get; set; }
        public List<string> ResponseTypesSupported { get; set; }
        public List<string> GrantTypesSupported { get; set; }
        public List<string> SubjectTypesSupported { get; set; }
        public List<string> IdTokenSigningAlgValuesSupported { get; set; }
    }

    /// <summary>The public signing keys (JWKS).</summary>
    public class JsonWebKeySet
    {
        public List<JsonWebKey> Keys { get; set; } = new();
    }

    public class JsonWebKey
    {
        public string Kty { get; set; }
        public string Alg { get; set; }
        public string Kid { get; set; }
        public string Use { get; set; }
        public string N { get; set; }
        public string E { get; set; }
        public string Crv { get; set; }
        public string X { get; set; }
        public string Y { get; set; }
    }
}
