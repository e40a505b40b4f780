using System;

namespace FensaRex.TestComplete5.Hook
{
  /// <summary>
  /// Matches an object by its type, templated parent type and name, all of which must agree for the
  /// correction to apply.
  /// </summary>
  internal struct TCTreeCorrectionPositiveRule
  {
    public TCTreeCorrectionPositiveRule(Type objectType, Type templatedParentType, Type highestTemplatedParentType, string objectName)
    {
      _objectType = objectType;
      _templatedParentType = templatedParentType;
      _highestTemplatedParentType = highestTemplatedParentType;
      _objectName = objectName;
    }
    public Type _objectType;
    public Type _templatedParentType;
    /// <summary>
    /// Must match the outermost templated parent.
    /// </summary>
    public Type _highestTemplatedParentType;//The correction rule does not apply if object is contained in another (non-highest) TemplatedParent
    public string _objectName;
  }
}
