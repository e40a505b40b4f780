/*
 * Rule pairing an object type with a visual parent type; the object type can be given directly or
 * looked up by its name through WPFServices_Internal.
 */
using System;

namespace FensaRex.TestComplete5.Hook
{
  internal struct TCTreeCorrectionNegativeRule
  {
    public TCTreeCorrectionNegativeRule(Type objectType, Type visualParentType)
    {
      _objectType = objectType;
      _visualParentType = visualParentType;
    }
    public TCTreeCorrectionNegativeRule(string objectTypeName, Type visualParentType)
    {
      _objectType = WPFServices_Internal.FindType(objectTypeName);
      _visualParentType = visualParentType;
    }
    public Type _objectType;
    public Type _visualParentType;
  }
}
