/*
 * Contract for asynchronously validating a captcha response string.
 */
using System.Threading.Tasks;

namespace Peltafen.Compliance.Security.Recaptcha
{
    public interface IRecaptchaValidator
    {
        Task ValidateAsync(string captchaResponse);
    }
}
