/*
 * Declares the app's message dialog, taking a title, a text and a success flag.
 */
using System.Threading.Tasks;

namespace cydetra.Services;

public interface IDialogService
{
    Task ShowMessageAsync(string title, string message, bool isSuccess);
}
