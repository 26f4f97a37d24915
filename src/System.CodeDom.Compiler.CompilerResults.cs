/*
 * Linked list of descriptors that converts itself into a PropertyPath, keeping list order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using C1.LiveLinq;

internal class PropertyDescriptorList : LinkedList<PropertyDescriptor>
{
  public PropertyPath ToPropertyPath()
  {
    return new PropertyPath(this);
  }
}
