/*
 * Declares an asynchronous yes or no check on a scope string.
 */
namespace Dalrazo.OpenId.Services;
public interface IPermissionValidator
{
    Task<bool> ValidateAsync(string scope);
}
