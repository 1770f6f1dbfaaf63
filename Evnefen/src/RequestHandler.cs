using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evnefen
{
    public struct RequestHandler
    {
        public Func<Object, List<Byte[]>, Task<Object>> GetReply;
        public Type DataType;

        // no useful definitions of equality, so use default
    }
}
