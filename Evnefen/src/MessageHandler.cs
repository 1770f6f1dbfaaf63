using System;
using System.Collections.Generic;

namespace Evnefen
{
    public struct MessageHandler
    {
        public Action<Object, List<Byte[]>> Handle;
        public Type DataType;

        // no useful definitions of equality, so use default
    }
}
