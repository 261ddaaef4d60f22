// Stand-in for the program's backend (not the real server): the contract of one role of it.
using System.Net;

namespace StubServer
{
    /// <summary>
    /// One service the stand-in plays (the program's backend, a store's pages, a feed ...).
    /// </summary>
    public interface IRole
    {
        /// <summary>
        /// Path prefixes this role answers, e.g. "/AutoSync".
        /// </summary>
        string[] Prefixes { get; }

        /// <summary>
        /// Answers the request; false when the role has nothing at that path and method.
        /// </summary>
        bool Handle(HttpListenerContext context, string path);
    }
}
