using System;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Copies writable properties by reflection into a fresh instance of the source's runtime type,
/// recursing into reference-typed property values; the type needs a parameterless constructor or
/// Activator throws. Strings and boxed values are immutable and come back as they are.
/// </summary>
public static class ObjectExtension
{
    public static object CloneObject(this object objSource)
    {
        //step : 1 Get the type of source object and create a new instance of that type
        if (objSource == null)
            return null;

        Type typeSource = objSource.GetType();
        if (typeSource.IsValueType || objSource is string)
            return objSource;

        object objTarget = Activator.CreateInstance(typeSource);

        //Step2 : Get all the properties of source object type
        PropertyInfo[] propertyInfo = typeSource.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        //Step : 3 Assign all source property to taget object 's properties
        foreach (PropertyInfo property in propertyInfo)
        {
            //Check whether property can be written to
            if (property.CanWrite)
            {
                //Step : 4 check whether property type is value type, enum or string type
                if (property.PropertyType.IsValueType || property.PropertyType.IsEnum || property.PropertyType.Equals(typeof(System.String)))
                {
                    // Value types, enums and strings are copied by assignment, since assigning
                    // already gives the target its own copy or an immutable string.
                    property.SetValue(objTarget, property.GetValue(objSource, null), null);
                }
                //Step : 5 Else 
                else
                {
                    object objPropertyValue = property.GetValue(objSource, null);
                    if (objPropertyValue == null)
                    {
                        property.SetValue(objTarget, null, null);
                    }
                    else
                    {
                        // Reference values are cloned recursively, so an object graph with a cycle
                        // recurses without end.
                        property.SetValue(objTarget, objPropertyValue.CloneObject(), null);
                    }
                }
            }

        }
        return objTarget;
    }
}
