/*
 * Declares an internal RegistryService class whose only member is a parameterless constructor.
 */
namespace ObtaNo.IO {
	internal class RegistryService {
		
		public RegistryService ()
		{
		}

	}
}
