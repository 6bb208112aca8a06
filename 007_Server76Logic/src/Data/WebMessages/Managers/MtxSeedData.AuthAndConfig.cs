using System.Collections.Generic;
using Server76.Logic.Data.WebMessages.Models.Auth;
using Server76.Logic.Data.WebMessages.Models.Mtx;

namespace Server76.Logic.Data.WebMessages.Managers;

public static partial class MtxSeedData
{
    /// <summary>
    /// Discovery document. Every endpoint is built from the issuer, so changing it moves them all,
    /// and JwksUri must keep pointing at where Jwks() is served.
    /// </summary>
    public static OpenIdConfiguration OpenIdConfig()
    {
        var issuer = "https://localhost/";
        return new OpenIdConfiguration
        {
            Issuer = issuer,
            AuthorizationEndpoint = issuer + "oauth/authorize",
            TokenEndpoint = issuer + "oauth/token",
            JwksUri = issuer + ".well-known/jwks.json",
            ResponseTypesSupported = ["code", "token"],
            GrantTypesSupported = ["authorization_code", "implicit", "password"],
            SubjectTypesSupported = ["public"],
            IdTokenSigningAlgValuesSupported = ["ES256", "RS256"]
        };
    }

    /// <summary>
    /// Public signing keys only. Token headers are matched by Kid, and the algorithms here should
    /// stay in line with IdTokenSigningAlgValuesSupported above.
    /// </summary>
    public static JsonWebKeySet Jwks() => new()
    {
        Keys =
        [
            new JsonWebKey
            {
                Kty = "RSA", Alg = "RS256", Kid = "NmI0ODA3OGItZGEyNC00Mjk3LWE5NzktNjE4NDY0YjczNzNl", Use = "sig",
                N = "62qrVLoCYdch3s_vJUZx1aRh9nIDcaCVa8YNSh3xfWAIg_UB_IknKYv5eKRG__ZsXg6S1bYwx0FjMjc03hp-DjRtkQssX1naC390a9gBMKjuC2prw7L_hR1AvVNTik6m76s9AoKy0j8fBU-0W15h4VOKlCBYCDC5d5yx99xBhmPrJ1goYhG6zko0OjPVzHlvboXfGDJiYwQ9ErshOKu4V2CBWkjYEJveAv8sPuahkQhlvms_TQU9Kz5ZfnWaFZavX4JrsfJcnsGoHr1zYFcTS1kw08kxWd1solTyvf9yWPFyLoafNwv4hoyBkfleY82_BLZGFOn0LEDq7Uy-gMiJgw",
                E = "AQAB"
            },
            new JsonWebKey
            {
                Kty = "EC", Alg = "ES256", Kid = "5", Use = "sig", Crv = "P-256",
                X = "c224QCbc0VrE53XxWOCdbsjH6ZJk-FbLamwni00IFkI", Y = "C_rrgi4YUZGIMk_FLu-7g9Lw04q4s0Blc4K8XVcl2-I"
            },
            new JsonWebKey
            {
                Kty = "EC", Alg = "ES256", Kid = "6", Use = "sig", Crv = "P-256",
                X = "jdCm79OHVhwQHHVPWE8VO1vaWF4SwxsM4GrlbpRBXRo", Y = "9z4ZDTDB4QiBhprRjop3IkEQFjD20b_zfK0BXk9ImqE"
            }
        ]
    };

    /// <summary>
    /// Fixed catalog identifiers, returned as they are.
    /// </summary>
    public static TitleStorageConfig TitleConfig() => new() { CatalogId = 957, CatalogExternalId = "p76-bnet-prod-maincat" };

    /// <summary>The seeded catalogue rows: those of catalog 957.</summary>
    public static List<CatalogItem> CatalogItems() => Catalog957().Items;

    /// <summary>Store meta: no filters are offered.</summary>
    public static MtxMeta Meta() => new();
}
