/*
 * Declares an empty class whose constructor does nothing.
 */
using System.Net.Sockets;
using ObtaNo.Discovery;
using ObtaNo.Devices;
using ObtaNo.Util;
using ObtaNo.IO;

namespace ObtaNo.IO
{
    public class PolicyConnection
    {

        public PolicyConnection()
        {
           
        }
    }
}
