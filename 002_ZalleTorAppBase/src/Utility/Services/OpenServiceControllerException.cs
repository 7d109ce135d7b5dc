/*
 * Exception type with only a parameterless constructor, so it carries just the default message.
 */
using System;

namespace ZalleTor.App.Base.Utility.Services;

public class OpenServiceControllerException : Exception
{
    public OpenServiceControllerException()
    {
    }
}
