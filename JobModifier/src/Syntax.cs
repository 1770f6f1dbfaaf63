/*
 * An internal enum of eight kinds; its default value, zero, is Name.
 */
using System;
using Common;
using Contracts;

namespace JobModifier
{
    internal enum Syntax
    {
        Name,
        Integer,
        Keyword,
        Enum,
        OneSetOf,
        String,
        MapAttr,
        Dynamic
    }
}
