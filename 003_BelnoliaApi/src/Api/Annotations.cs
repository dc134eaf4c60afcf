using System;
using System.Net;

namespace Belnolia.Api.Annotations
{
    /// <summary>Groups an action under a tag of the API description.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerTagAttribute : Attribute
    {
        public SwaggerTagAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Documents a status code an action answers with, and the type of its body.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode) : this(statusCode, null)
        {
        }

        public SwaggerResponseAttribute(HttpStatusCode statusCode, Type type)
        {
            StatusCode = statusCode;
            Type = type;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public Type Type { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Keeps a public member out of the API description.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class SwaggerIgnoreAttribute : Attribute
    {
    }
}

namespace Belnolia.Api.Annotations.Models
{
}
