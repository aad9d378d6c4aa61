/*
 * Issues and checks short-lived HMAC-SHA256 JWTs. They are signed with a random AES-generated key
 * that the instance keeps only in memory, wrapped by a time-limited data protector. GenerateToken
 * unwraps the stored key, or creates and stores a new one when none exists or unwrapping fails.
 * ValidateToken unwraps the same key and checks the signature and expiry with no clock skew. Any
 * failure it catches becomes false rather than an exception. The key belongs to one instance, so
 * only the issuing instance can validate its tokens.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace Briraria.Platform.Storage.Blob;

public class BlobApiJsonWebToken
{
    /// <summary>
    /// Holds the protected bytes, not the raw key, and stays null until the first GenerateToken
    /// call.
    /// </summary>
    private byte[] _secretKey;
    private readonly ILogger _logger;
    private readonly ITimeLimitedDataProtector _protector;

    public BlobApiJsonWebToken(IDataProtectionProvider provider, ILogger<BlobApiJsonWebToken> logger)
    {
        _protector = provider.CreateProtector("Briraria.Platform.Storage.JsonWebToken").ToTimeLimitedDataProtector();
        _logger = logger;
    }

    public string GenerateToken(int expireMinutes = 1)
    {
        byte[] secret;
        try
        {
            // A null _secretKey throws ArgumentNullException, and a lapsed or unreadable payload
            // throws CryptographicException. Both cases create a new key, which makes tokens
            // signed with the old key fail validation.
            secret = _protector.Unprotect(_secretKey);
        }
        catch (ArgumentNullException)
        {
            secret = GenerateKey();
        }
        catch (CryptographicException)
        {
            secret = GenerateKey();
        }

        var tokenHandler = new JwtSecurityTokenHandler();

        var now = DateTime.UtcNow;

        SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new Claim[]
            {
                new(ClaimTypes.Name, "someUser"),
            }),
            Expires = now.AddMinutes(expireMinutes),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(secret),
                SecurityAlgorithms.HmacSha256Signature)
        };
        
        var securityToken = tokenHandler.CreateToken(tokenDescriptor);

        return tokenHandler.WriteToken(securityToken);
    }

    private byte[] GenerateKey()
    {
        Aes aes = Aes.Create();
        aes.GenerateKey();
        var token = aes.Key;
        // The key stays recoverable for one hour only; after that, the next GenerateToken call
        // replaces it.
        _secretKey = _protector.Protect(token, TimeSpan.FromHours(1));
        return token;
    }

    public bool ValidateToken(string token)
    {
        if (token == null || token == "")
            return false;

        // Let us see whether the principal is not null 
        var principal = GetPrincipal(token);

        if (principal == null)
            return false;
        else
            return true;
    }
    
    private ClaimsPrincipal? GetPrincipal(string token)
    {
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            var jwtToken = tokenHandler.ReadToken(token) as JwtSecurityToken;

            if (jwtToken == null)
                return null;

            // If no key has been generated yet, this throws ArgumentNullException, which the
            // ArgumentException handler catches, so the result is false.
            var key = _protector.Unprotect(_secretKey);

            var parameters = new TokenValidationParameters
            {
                RequireExpirationTime = true,
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ClockSkew = TimeSpan.Zero
            };

            return tokenHandler.ValidateToken(token, parameters, out var securityToken);
        }
        catch (SecurityTokenValidationException ex)
        {
            // Expired tokens and signature mismatches reach this handler as subclasses of this
            // exception.
            _logger.LogWarning(ex.Message);
            return null;
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex.Message);
            return null;
        }
        catch (ArgumentException ex) // also a malformed token
        {
            _logger.LogWarning(ex.Message);
            return null;
        }


    }
}
