/*
 * Validation on a new PersonalDataModel stays quiet until a field loses focus, and is then read
 * through IDataErrorInfo's indexer; the e-mail address is normalised when its field is left.
 */
using Xunit;

namespace JalteNix.Tests
{
    public class PersonalDataTests
    {
        [Fact]
        public void PersonalDataErrorsShowAfterFieldLosesFocus()
        {
            var data = new PersonalDataModel();
            var errors = (System.ComponentModel.IDataErrorInfo)data;
            // HasError is already true on a new model, yet the FirstName message is still null:
            // messages appear only after SetInputFocus(field, false).
            Assert.True(data.HasError);
            Assert.Null(errors["FirstName"]);
            data.SetInputFocus("FirstName", false);
            Assert.Equal("First name cannot be empty!", errors["FirstName"]);

            // Mono's marshaling of a SecureString to a string gives only its length, so of the
            // password rules the length ones are checked here.
            data.SetInputFocus("Password", false);
            data.Password = CoreTest.Secure("abcdEF1");
            Assert.Equal("The password is too short!", errors["Password"]);
            data.SetInputFocus("PasswordAgain", false);
            // Eight characters against Password's seven, so the mismatch shows even when only the
            // lengths reach the rules.
            data.PasswordAgain = CoreTest.Secure("abcdEF12");
            Assert.Equal("The passwords do not match!", errors["PasswordAgain"]);
            data.EmailAddress = "not an address";
            data.SetInputFocus("EmailAddress", false);
            Assert.True(data.InvalidEmailWarning);
            // A leading space and a trailing semicolon are stripped when the field loses focus,
            // and the warning is cleared once the rest is accepted.
            data.EmailAddress = " ann@example.com;";
            data.SetInputFocus("EmailAddress", false);
            Assert.Equal("ann@example.com", data.EmailAddress);
            Assert.False(data.InvalidEmailWarning);
        }
    }
}
