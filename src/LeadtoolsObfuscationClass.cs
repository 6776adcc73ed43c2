/*
 * Declares an empty internal class that carries an exclusion attribute.
 */
using System.Reflection;

namespace Leadtools.Services.Twain
{
   [Obfuscation(Exclude = true)]
   internal class LeadtoolsObfuscationClass
   {
   }
}
