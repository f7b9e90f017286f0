/*
 * Request and reply bodies for the Google sign-in call. The string members default to empty, so a
 * field absent from the JSON reads as empty rather than null.
 */
using System;

namespace pl.elmetix.eViewCore
{
    public sealed class EViewApiGoogleLoginRequest
    {
        public string IdToken { get; set; } = "";
        public string DeviceId { get; set; } = "";
    }

    public sealed class EViewApiGoogleLoginResponse
    {
        public bool Ok { get; set; }
        public EViewApiUserDto User { get; set; }
        public string Token { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
        public string DeviceId { get; set; } = "";
    }
}
