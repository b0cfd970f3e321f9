/*
 * Issues and checks HMAC-SHA256 signed JWTs for users; the issuer, audience, signing key and
 * lifetime are read from the Jwt configuration section once, at construction. GenerateToken puts
 * the user id in both the sub and NameIdentifier claims and adds the role. The three reading
 * methods all go through GetPrincipal, which returns null for any token that fails validation, so
 * an invalid token yields false or null rather than an exception.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using DorveLia_Models.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class JwtTokenService : IJwtTokenService
    {
        private readonly JwtSecurityTokenHandler _tokenHandler = new JwtSecurityTokenHandler();
        private readonly SymmetricSecurityKey _signingKey;
        private readonly string _issuer;
        private readonly string _audience;
        private readonly double _expiryMinutes;

        public JwtTokenService(IConfiguration configuration)
        {
            var jwtSettings = configuration.GetSection("Jwt");
            // The key is the UTF-8 bytes of Jwt:Key, and this one key both signs tokens in
            // GenerateToken and checks their signatures in GetPrincipal.
            _signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["Key"] ?? ""));
            _issuer = jwtSettings["Issuer"] ?? "";
            _audience = jwtSettings["Audience"] ?? "";
            // ExpiryMinutes is a double, so fractions work: 90.5 gives a lifetime of 90 minutes 30
            // seconds from the moment of issue.
            _expiryMinutes = jwtSettings.GetValue<double>("ExpiryMinutes");
        }

        public string GenerateToken(User user)
        {
            var userId = user.UserId.ToString();
            var token = new JwtSecurityToken(
                issuer: _issuer,
                audience: _audience,
                claims: new[]
                {
                    new Claim(JwtRegisteredClaimNames.Sub, userId),
                    new Claim(ClaimTypes.NameIdentifier, userId),
                    new Claim(ClaimTypes.Role, user.UserRole)
                },
                expires: DateTime.UtcNow.AddMinutes(_expiryMinutes),
                signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256));

            return _tokenHandler.WriteToken(token);
        }

        public bool ValidateToken(string token)
        {
            return GetPrincipal(token) != null;
        }

        public Guid? GetUserIdFromToken(string token)
        {
            var userId = GetPrincipal(token)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // The result is null when the token is invalid, lacks the claim, or carries a value
            // that is not a GUID.
            return Guid.TryParse(userId, out var id) ? id : null;
        }

        public string? GetUserRoleFromToken(string token)
        {
            return GetPrincipal(token)?.FindFirst(ClaimTypes.Role)?.Value;
        }

        // The token's claims when its issuer, audience, lifetime and signature hold; otherwise null.
        private ClaimsPrincipal? GetPrincipal(string token)
        {
            try
            {
                // Restricting ValidAlgorithms to HmacSha256 rejects a token signed with any other
                // algorithm, even when the key matches.
                return _tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = _issuer,
                    ValidateAudience = true,
                    ValidAudience = _audience,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = _signingKey,
                    ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
                }, out _);
            }
            catch (Exception)
            {
                // Expired, malformed and wrongly signed tokens all throw in ValidateToken and end
                // here.
                return null;
            }
        }
    }
}
