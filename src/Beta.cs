/*
 * Defines a class whose only state is a static readonly expiration date.
 */
using System;

using System.Windows;

#pragma warning disable 0436
class Beta
{
  internal Beta()
  {
  }

  static readonly DateTime _expirationDate = new DateTime(2011, 12, 15);
}
#pragma warning restore 0436
