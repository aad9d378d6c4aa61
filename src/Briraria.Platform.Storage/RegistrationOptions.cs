/*
 * Lists the context options to register, empty by default.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Storage
{
    public class RegistrationOptions
    {
        public List<ContextOptions> Contexts { get; set; } = new List<ContextOptions>();
    }
}
