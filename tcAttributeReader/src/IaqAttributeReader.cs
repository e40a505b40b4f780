/*
 * COM interface, derived from IUnknown, that AttributeReader implements; load errors come back
 * through the out parameter, not exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace tcAttributeReader
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("CA3E84E1-2D25-4a29-B81F-516662D5F106")]
    public interface IaqAttributeReader
    {
        bool AttachToAssembly(String fileName, out string ErrorMessage);
        String GetTestFixtures();
        void Detach();
    }
}
