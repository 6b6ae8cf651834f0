/*
 * Checks the address validator on single addresses and on lists, and checks that the email
 * constructors and the SMTP CC method reject malformed recipients with a message that names them.
 */
using System;
using System.Collections.Generic;
using EasyEmailForMandrill;
using Xunit;

namespace Tests
{
    public class AddressTests
    {
        /// <summary>
        /// Hyphens, subdomains and a non-ASCII domain pass. A missing "@", a domain without a dot,
        /// a doubled "@", an empty string and null all fail.
        /// </summary>
        [Theory]
        [InlineData("john.doe@example.com", true)]
        [InlineData("first-last@mail.example.co.uk", true)]
        [InlineData("user@bücher.de", true)]
        [InlineData("not-an-address", false)]
        [InlineData("john@example", false)]
        [InlineData("john@@example.com", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void ValidateEmailAddress_AcceptsOnlyWellFormedAddresses(string address, bool expected)
        {
            Assert.Equal(expected, Utilities.ValidateEmailAddress(address));
        }

        [Fact]
        public void ValidateEmailAddresses_IsFalseWhenAnyAddressIsInvalid()
        {
            Assert.True(Utilities.ValidateEmailAddresses(new List<string> { "a@example.com", "b@bücher.de" }));
            Assert.False(Utilities.ValidateEmailAddresses(new List<string> { "a@example.com", "broken" }));
            // An empty list counts as valid because it has no address that could fail.
            Assert.True(Utilities.ValidateEmailAddresses(new List<string>()));
        }

        [Fact]
        public void Constructors_ThrowOnInvalidRecipient_WhenValidationIsOn()
        {
            var single = Assert.Throws<Exception>(() => new MandrillEmail(new Recipient("broken"), "from@example.com", "Subject", "Body"));
            Assert.Contains("The email address broken is invalid.", single.Message);

            var list = Assert.Throws<Exception>(() => new MandrillEmail(new List<Recipient> { new Recipient("x"), new Recipient("ok@example.com"), new Recipient("y") }, "from@example.com", "Subject", "Body"));
            Assert.Contains("The email addresses 'x', 'y' are invalid.", list.Message);

            var smtp = Assert.Throws<Exception>(() => new SMTPEmail("to@example.com", "from@example.com", "Subject", "Body").AddCC("nope"));
            Assert.Contains("The email address nope is invalid.", smtp.Message);
        }
    }
}
