namespace RALNEVEX.Tests
{
    public class SOJWTTests
    {
        class Payload : SOJWT.iPayload
        {
            public string iss { get; set; }
            public long exp { get; set; }
            public int PatientID { get; set; }
        }

        [Fact]
        public void HS256Token_IsValidOnlyWithItsSecretAndItsPayloadReadsBack()
        {
            var token = new SOJWT.HS256("key", "secret", new Payload { PatientID = 42 }).GetToken();

            Assert.True(SOJWT.HS256.IsValidToken(token, "secret"));
            Assert.False(SOJWT.HS256.IsValidToken(token, "other"));
            Assert.False(SOJWT.HS256.IsValidToken(token + "x", "secret"));

            var payload = SOJWT.Utility.GetPayloadFromJWTToken<Payload>(token);
            Assert.Equal(42, payload.PatientID);
            Assert.Equal("key", payload.iss);
            Assert.False(SOJWT.Utility.IsExpired<Payload>(token));
        }
    }
}
