/*
 * Attaches a converter type to a class; the constructor rejects null and any type not assignable
 * to IExpressionConverter, and the private setter is used only there, so ConverterType always
 * holds a converter type.
 */
using System;
using C1;
using C1.LiveLinq.Optimization;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
sealed class ConverterAttribute : Attribute
{
    private Type _converterType;
    public Type ConverterType
    {
        get
        {
            return _converterType;
        }
        private set
        {
            _converterType = value;
        }
    }
    public ConverterAttribute(Type converterType)
    {
        Argument.NotNull(converterType, "converterType");

        if (!typeof(IExpressionConverter).IsAssignableFrom(converterType))
            throw new ArgumentException(EMOptimization.Linq_InvalidConvertedType);

        ConverterType = converterType;
    }
}
