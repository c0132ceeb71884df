/*
 * Routes Vault extension commands: "checkreferences" gets a new CheckReferenceExtHandler and any
 * other command gets null, whatever the file name or class. Default handlers come from
 * DefaultExtHandler.
 */
using PurgeDataHealing;

namespace ExtensionHandlerAutocad
{
    public class AutocadExtHandler : IExtHandler
    {
        public object GetCommandHandler(string command, string filename, string fileClass)
        {

            if (command == "checkreferences")
            {
                return new CheckReferenceExtHandler();
            }
            else
            {
                return null;
            }

        }

        public object GetDefaultCommandHandler(string command)
        {
            return new DefaultExtHandler().GetDefaultCommandHandler(command);
        }
    }
}
