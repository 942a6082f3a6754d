using System;

namespace HotFolderExtension
{
    /// <summary>
    /// One kind of request file: the request type it reads and the call it makes with it.
    /// </summary>
    interface IRequestState
    {
        object Execute(object obj);

        Type GetRequestType();
    }
}
