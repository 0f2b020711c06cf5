/*
 * Declares an internal GeometryBase subclass whose only constructor passes serialization data
 * straight to the base.
 */
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.Serialization;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    internal class RhinoObject : GeometryBase
    {
        public RhinoObject(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
