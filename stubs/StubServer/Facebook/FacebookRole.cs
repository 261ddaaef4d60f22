// Stand-in for Facebook's Graph API (a sign-in service, not the real server): the profile (/me)
// and picture calls that FacebookManager makes, for accounts made through its admin route. Point
// the program's appSettings "FacebookGraphUrlRoot" at http://127.0.0.1:PORT/facebook/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer.Facebook
{
    public class FacebookRole : IRole
    {
        private const string Root = "/facebook";

        /// <summary>
        /// Lifetime in seconds of the access tokens the admin route gives.
        /// </summary>
        private const int TokenLifetimeSeconds = 5184000;

        private readonly object _sync = new object();
        private readonly List<Account> _accounts = new List<Account>();

        public string[] Prefixes
        {
            get { return new[] { Root + "/" }; }
        }

        public bool Handle(HttpListenerContext context, string path)
        {
            string[] segments = path.Substring(Root.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string method = context.Request.HttpMethod;
            lock (_sync)
            {
                if (segments.Length == 1 && segments[0] == "me" && method == "GET")
                {
                    Me(context);
                    return true;
                }
                if (segments.Length == 2 && segments[1] == "picture" && method == "GET")
                {
                    Picture(context, Uri.UnescapeDataString(segments[0]));
                    return true;
                }
                if (segments.Length == 2 && segments[0] == "admin" && segments[1] == "users" && method == "POST")
                {
                    AddAccount(context);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The fields asked for (id and name when none are) of the token's account; e-mail only when
        /// the account has one.
        /// </summary>
        private void Me(HttpListenerContext context)
        {
            Account account = _accounts.FirstOrDefault(a => a.AccessToken == Http.Query(context, "access_token"));
            if (account == null)
            {
                var error = new JObject { ["error"] = new JObject { ["message"] = "Invalid OAuth access token.", ["type"] = "OAuthException", ["code"] = 190 } };
                Http.Write(context, 400, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(error.ToString(Formatting.None)));
                return;
            }
            string fields = Http.Query(context, "fields") ?? "id,name";
            var json = new JObject();
            foreach (string field in fields.Split(','))
            {
                switch (field.Trim())
                {
                    case "id": json["id"] = account.Id; break;
                    case "name": json["name"] = account.Name; break;
                    case "email":
                        if (!string.IsNullOrEmpty(account.Email)) json["email"] = account.Email;
                        break;
                    case "picture":
                        string url = context.Request.Url.GetLeftPart(UriPartial.Authority) + Root + "/" + account.Id + "/picture";
                        json["picture"] = new JObject { ["data"] = new JObject { ["url"] = url, ["is_silhouette"] = account.Picture == null } };
                        break;
                }
            }
            Http.Write(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private void Picture(HttpListenerContext context, string id)
        {
            Account account = _accounts.FirstOrDefault(a => a.Id == id);
            if (account == null || account.Picture == null)
            {
                Http.WriteText(context, 404, "No picture for [" + id + "]");
                return;
            }
            Http.Write(context, 200, account.PictureType ?? "image/jpeg", account.Picture);
        }

        /// <summary>
        /// POST /facebook/admin/users?name=..[&amp;email=..] with the picture (if any) as the body:
        /// makes an account and answers its id and an access token, as a finished login dialog
        /// would hand them to the program's redirect address.
        /// </summary>
        private void AddAccount(HttpListenerContext context)
        {
            string name = Http.Query(context, "name");
            if (string.IsNullOrEmpty(name))
            {
                Http.WriteText(context, 400, "name is required");
                return;
            }
            byte[] picture = Http.ReadBytes(context);
            var account = new Account
            {
                Id = (100000000000000 + _accounts.Count + 1).ToString(),
                Name = name,
                Email = Http.Query(context, "email"),
                AccessToken = Guid.NewGuid().ToString("N"),
                Picture = picture.Length > 0 ? picture : null,
                PictureType = context.Request.ContentType
            };
            _accounts.Add(account);
            var json = new JObject { ["id"] = account.Id, ["access_token"] = account.AccessToken, ["expires_in"] = TokenLifetimeSeconds };
            Http.Write(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private class Account
        {
            public string Id;
            public string Name;
            public string Email;
            public string AccessToken;
            public byte[] Picture;
            public string PictureType;
        }
    }
}
