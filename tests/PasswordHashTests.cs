using DalraBex.Mobile.Common;
using Xunit;

namespace DalraBex.Mobile.Tests
{
    public class PasswordHashTests
    {
        // Sign-in sends only this keyed hash; the directory compares it with its own.
        [Fact]
        public void PasswordIsSentAsBase64HmacSha256()
        {
            Assert.Equal("ebFmT3e8RhZ6J4hAnsznWL0WfJ+RBMZDm3Ukszkso6Y=", "secret".ToEncryptedString());
            Assert.Equal("", "".ToEncryptedString());
        }
    }
}
