/*
 * COM interop interface, identified by its GUID, that reads and writes profile-section values
 * through one indexer keyed by an int property tag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;


namespace ProfMan
{
  [ComImport]
  [Guid("3E448F19-C34E-4480-9EE8-37DC7497751A")]
  public interface IProfSect
  {
    [DispId(5)]
    object this[[In] int PropTag]
    {
      // The values cross as VARIANTs under dispatch id 5.
      [MethodImplAttribute(MethodImplOptions.InternalCall)]
      [DispId(5)] [return: MarshalAs(UnmanagedType.Struct)]
      get;
      [MethodImplAttribute(MethodImplOptions.InternalCall)]
      [DispId(5)] [param: In, MarshalAs(UnmanagedType.Struct)]
      set;
    }
  }

}
