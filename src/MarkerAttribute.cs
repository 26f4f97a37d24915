/*
 * Attribute with no members, so it can only be present or absent on a target.
 */
using System;

class MarkerAttribute : Attribute
{
    public MarkerAttribute()
    {
    }
}
