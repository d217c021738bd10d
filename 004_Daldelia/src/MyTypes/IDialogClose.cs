/*
 * Declares a contract whose implementers provide one parameterless Closing method.
 */
namespace Daldelia.MyTypes
{
    interface IDialogClose
    {
        void Closing();
    }
}
