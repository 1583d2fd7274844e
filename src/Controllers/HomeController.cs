/*
 * Serves a cooking site: public recipe, video and blog listings and details, visitor comments and
 * contact messages, plus sign-up, login and a password reset by emailed code. Almost all data
 * access goes through Sql.Execute with SQL text built by concatenation, and Escape is applied to
 * string values. Login puts the email and an MD5 of Secret, the row id and Secret, computed in
 * SQL, into a "User" cookie. LoggedIn and UserPage recompute that hash with CreateMD5 and compare
 * it, and the recipe, video, blog and profile-image POST actions each call LoggedIn first.
 * Password reset must run ForgetPass, CheckCode and UpdatePass in that order, passing the email
 * through Session["ResetEmail"] and then Session["CheckedEmail"].
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using Foolog.Models;
using System.Security.Cryptography;
using System.Text;

namespace Foolog.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// LINQ to SQL context used only for the contacts table, by Index POST and Contact; every
        /// other table is reached through Sql.Execute.
        /// </summary>
        private DataClasses1DataContext db = new DataClasses1DataContext();

        /// <summary>
        /// Doubles each single quote so a value can sit between the quotes of a SQL string literal
        /// without ending it, e.g. O'Neil becomes O''Neil. Only quotes are changed. Null stays
        /// null, and concatenating it into the query adds no text.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // Keys the hash in the login cookie; made anew at each start, so no one can work a cookie out
        private static readonly string Secret = CreateSecret();

        /// <summary>
        /// Draws 16 random bytes and turns them into 32 hex characters; BitConverter.ToString joins
        /// the pairs with dashes, which are removed. The result is plain hex text, so the ASCII
        /// encoding in CreateMD5 and the varchar literal in Login's SQL see the same characters.
        /// </summary>
        private static string CreateSecret()
        {
            byte[] randomBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            return BitConverter.ToString(randomBytes).Replace("-", "");
        }

        // True when the User cookie is one that Login gave, as UserPage checks it
        private bool LoggedIn()
        {
            // Any failure counts as not logged in. A missing cookie gives a null reference, and an
            // unknown email leaves no row so Rows[0] throws; both land in the catch.
            try
            {
                var cookie = Request.Cookies["User"];
                // The id in the cookie is not accepted on its own. The real id is looked up by the
                // cookie's email and hashed again, so the check passes only if the cookie's hash
                // was made from that row's id with the current Secret.
                var trueid = Sql.Execute("select id from login where email = N'" + Escape(cookie["email"]) + "'").Rows[0][0].ToString();
                return cookie["id"] == CreateMD5(Secret + trueid + Secret);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The profile picture and blog rows go into ViewBag first. Then the same cookie check as
        /// LoggedIn chooses between the view and a redirect to Login, and a missing cookie or
        /// unknown email throws and also redirects.
        /// </summary>
        public ActionResult UserPage()
        {
            ViewBag.picture = Sql.Execute("select * from ProfileImg");
            ViewBag.myblog = Sql.Execute("select * from myblog");
            try
            {
                var cookie = Request.Cookies["User"];
                var cookieid = cookie["id"];
                var email = cookie["email"];
                var trueid = Sql.Execute("select id from login where email = N'" + Escape(email) + "'").Rows[0][0].ToString();

                if (cookieid == CreateMD5(Secret + trueid + Secret))
                {
                    return View();
                }
                return RedirectToAction("Login");
            }
            catch (Exception )
            {
                return RedirectToAction("Login");
            }
        }
        /// <summary>
        /// Returns the MD5 of the ASCII bytes of input as 32 uppercase hex digits, using "X2" per
        /// byte. LoggedIn and UserPage compare this result with the hash Login's SQL put in the
        /// cookie, so both must produce identical text for the same Secret and id.
        /// </summary>
        public static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
        public ActionResult Login()
        {
            return View();
        }
        [HttpPost]
        public ActionResult Login(string login, string pass)
        {
            // The first column is the cookie hash: SQL Server's MD5 of Secret, the row id and
            // Secret, converted with style 2 to hex text without a 0x prefix. A row comes back
            // only when the email matches and the stored password equals MD5 of 'secure' +
            // password + 'secure'. That password expression is repeated in SignUp and UpdatePass
            // and must stay identical in all three. The N prefix makes it nvarchar, so the UTF-16
            // bytes are hashed.
            string query = "select CONVERT(VARCHAR(32), HashBytes('MD5',concat('" + Secret + "',id, '" + Secret + "')), 2), email from login where email = N'" + Escape(login) + "' and password =  CONVERT(VARCHAR(32), HashBytes('MD5','secure'+ N'" + Escape(pass) + "' + 'secure'), 2)";
            DataTable user = Sql.Execute(query);
            // A second lookup by email alone tells an unknown email apart from a wrong password.
            // With no row, Rows[0] throws, and the catch shows the SignUp view with a message.
            DataTable emails = Sql.Execute("select email from login where email = N'" + Escape(login) + "'");
            try
            {
                // For a known email with the wrong password, user has no rows, this test fails,
                // and the Login view is shown again without a message.
                if (emails.Rows[0][0].ToString() == login && user.Rows.Count > 0)
                {
                    // The cookie carries the SQL-made hash as "id" and the stored email; later
                    // checks look the id up again by that email. No expiry is set, so it is a
                    // session cookie.
                    HttpCookie cookie = new HttpCookie("User");

                    cookie.Values.Add("id", user.Rows[0][0].ToString());
                    cookie.Values.Add("email", user.Rows[0][1].ToString());
                    Response.Cookies.Add(cookie);

                    return RedirectToAction("UserPage");
                }
            }
            catch (Exception)
            {
                ViewBag.Message = string.Format("{0} did not register yet. Please Sign up before Login ", login);
                return View("SignUp");
            }
            return View();
        }

        public ActionResult SignUp()
        {
            return View();
        }
        [HttpPost]
        public ActionResult SignUp(string name, string email, string password, string password2)
        {
            // New accounts are created in the catch. When no row has this email, Rows[0] throws,
            // and only then are the two passwords compared and the row inserted.
            DataTable dt = Sql.Execute("select email from login where email = N'" + Escape(email) + "'");
            try
            {
                if (dt.Rows[0][0].ToString() == email)
                {
                    ViewBag.Message = string.Format("{0}, you signed before. If you forget password click forget password.", name);
                    return View("Login");
                }
            }
            catch (Exception)
            {
                // If the passwords differ, the form is shown again without a message.
                if (password == password2)
                {
                    // The values are given without a column list, so they must follow the login
                    // table's column order.
                    Sql.Execute("insert into login values(N'" + Escape(name) + "', N'" + Escape(email) + "',  CONVERT(VARCHAR(32), HashBytes('MD5','secure'+ N'" + Escape(password) + "' +'secure'), 2))");
                    return RedirectToAction("Login");
                }
                return View();
            }
            return View();
        }
        public ActionResult ForgetPass()
        {
            return View();
        }
        [HttpPost]
        public ActionResult ForgetPass(string email, string emailcode)
        {
            // Emails of five characters or fewer skip sending and storing a code, but the action
            // still redirects to CheckCode.
            if (email.Length > 5)
            {
                byte[] randomBytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                // Maps a random 32-bit value to a six-digit code. The remainder runs from 0 to
                // 899998, giving 100000 to 999998; for example 900000 % 899999 = 1 gives 100001.
                int code = 100000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 899999);
                using (MailMessage mailMessage = new MailMessage())
                {
                    // The message is sent from and to the entered address. SmtpClient's default
                    // constructor takes host and credentials from the application's mail
                    // configuration.
                    mailMessage.From = new MailAddress(email);
                    mailMessage.To.Add(email);
                    mailMessage.Subject = "You Forgot Password";
                    mailMessage.Body = code.ToString();

                    using (SmtpClient smtp = new SmtpClient())
                    {
                        smtp.Send(mailMessage);
                    }
                    // The code row is written only after Send returns, so a failed send throws
                    // before any code is stored or the session is set.
                    Sql.Execute(string.Format("insert into ForgotCode values(N'{0}', N'{1}')", code, Escape(email)));
                    // Remembers which email the code went to; CheckCode reads it from the session,
                    // not from the form.
                    Session["ResetEmail"] = email;
                }
            }
            return RedirectToAction("CheckCode");
        }
        public ActionResult CheckCode() 
        {
            return View();
        }
        [HttpPost]
        public ActionResult CheckCode(string emailcode)
        {
            // Only the newest code for the session's email counts. The subquery picks that email's
            // highest id, so earlier codes stop working once a new one is issued.
            string query = "select Code from ForgotCode where id = (select max(id) from ForgotCode where Email = N'" + Escape((string)Session["ResetEmail"]) + "')";
            DataTable TrueCode = Sql.Execute(query);
            // The codes are compared as text, so the entry must match the stored digits exactly,
            // with no spaces.
            if (TrueCode.Rows.Count > 0 && emailcode == TrueCode.Rows[0][0].ToString())
            {
                // Marks the email as verified for UpdatePass, which refuses any other address.
                Session["CheckedEmail"] = Session["ResetEmail"];
                return RedirectToAction("UpdatePass");
            }
            else
            {
                ViewBag.Message = string.Format("{0} is not true check your inbox again.", emailcode);
                return View();
            }

        }
        public ActionResult UpdatePass()
        {
            return View();
        }
        [HttpPost]
        public ActionResult UpdatePass(string email, string password, string password2)
        {
            DataTable dt = Sql.Execute("select email from login where email = N'" + Escape(email) + "'");
            try
            {
                // The email must exist in login and equal the address CheckCode verified in this
                // session. An unknown email throws on Rows[0] and gets the catch's message. A
                // known but unverified email falls through to a plain View with no message.
                if (dt.Rows[0][0].ToString() == email && email == (string)Session["CheckedEmail"])
                {
                    if(password == password2)
                    {
                        // Uses the same hash expression as SignUp and Login, so the new password
                        // works at the next login.
                        Sql.Execute("update login set password = CONVERT(VARCHAR(32), HashBytes('MD5','secure'+ N'" + Escape(password) + "' +'secure'), 2) where email = '" + Escape(email) + "'");
                        // Renders the Login view directly instead of redirecting.
                        return View("Login");
                    }
                    ViewBag.Message = string.Format("password does not confrimed try again");
                    return View();


                }
            }
            catch (Exception)
            {
                ViewBag.Message = string.Format("This email does not logined before try again or sign up");
                return View();
            }
            return View();


        }
        public ActionResult Index()
        {
            ViewBag.recpies = Sql.Execute("select * from Recpies");
            ViewBag.videos = Sql.Execute("select * from videos");
            return View();
        }
        [HttpPost]
        public ActionResult Index(contact c, string name, string email, string message)
        {
            // The contact model is bound from the posted form and saved before the email length
            // check, so it is stored even when the email is then rejected.
            db.contacts.InsertOnSubmit(c);
            db.SubmitChanges();

            if (email.Length > 5)
            {
                using (MailMessage mailMessage = new MailMessage())
                {
                    mailMessage.From = new MailAddress(email);
                    // Messages go to the address in the ContactEmail app setting, with the
                    // visitor's email as sender.
                    mailMessage.To.Add(System.Web.Configuration.WebConfigurationManager.AppSettings["ContactEmail"]);
                    mailMessage.Subject = name + " texted you";
                    mailMessage.Body = message;

                    using (SmtpClient smtp = new SmtpClient())
                    {
                        smtp.Send(mailMessage);
                    }
                }
                return RedirectToAction("Index");
            }
            else
            {
                ViewBag.Message = String.Format("{0} is not valid email try another one", email);
                return View();
            }

        }
        public ActionResult Recpies()
        {
            ViewBag.blogdatas = Sql.Execute("select * from Recpies");
            return View();
        }
        [HttpPost]
        public ActionResult Recpies(HttpPostedFileBase FoodUrl, string FoodTitle, string FoodText, string FoodDate)
        {
            // Visitors without a valid cookie are sent to Login before anything is saved.
            if (!LoggedIn()) return RedirectToAction("Login");
            if (FoodUrl != null && FoodUrl.ContentLength > 0)
            {
                // Builds the file name from the current time's parts, none zero-padded, so month 1
                // day 12 and month 11 day 2 both add "112". The name always ends in .png, whatever
                // was uploaded. Only the name goes into the row; the file itself is stored under
                // ~/FoodImages.
                string fileName = "photo" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() +
                       DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                       DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".png";
                string path = System.IO.Path.Combine(Server.MapPath("~/FoodImages"), fileName);
                FoodUrl.SaveAs(path);
                // A row is inserted only when a non-empty file came with the post. Without one,
                // nothing is saved and the action still redirects.
                Sql.Execute("insert into Recpies values('" + Escape(FoodTitle) + "','" + Escape(FoodText) + "','" + fileName + "','" + Escape(FoodDate) + "')");
            }
            return RedirectToAction("index");
        }
        public ActionResult EditRecpies(int id)
        {
            // The id is bound as an int, so only digits go into the SQL text.
            ViewBag.recpiesdetail = Sql.Execute(string.Format("select * from recpies where FoodId = {0}", id));
            return View();
        }
        [HttpPost]
        public ActionResult EditRecpies(int id, string FoodTitle, string FoodText, HttpPostedFileBase FoodUrl, string FoodDate)
        {
            if (!LoggedIn()) return RedirectToAction("Login");

            // Title, text and date are written only together with a new image. A post without a
            // file leaves the recipe unchanged.
            if (FoodUrl != null && FoodUrl.ContentLength > 0)
            {
                string fileName = "photo" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() +
                       DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                       DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".png";
                string path = System.IO.Path.Combine(Server.MapPath("~/FoodImages"), fileName);
                FoodUrl.SaveAs(path);
                Sql.Execute(string.Format("update recpies set FoodTitle = N'{0}', FoodText = N'{1}', FoodUrl = N'{2}', FoodDate = N'{3}' where FoodId = {4}", Escape(FoodTitle), Escape(FoodText), fileName, Escape(FoodDate), id));
            }
            return RedirectToAction("Recpies");
        }
        public ActionResult DeleteRecpies(int id)
        {
            // The GET only loads the row so the view can ask for confirmation; the delete itself
            // happens in the POST.
            ViewBag.removerecpies = Sql.Execute(string.Format("select * from recpies where FoodId = {0}", id));
            return View();
        }
        [HttpPost]
        public ActionResult DeleteRecpies(int id, string answer)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
            Sql.Execute(string.Format("delete recpies where FoodId = {0}", id));
            return RedirectToAction("index");
        }
        public ActionResult Videos()
        {
            ViewBag.videos = Sql.Execute("select * from videos");
            return View();
        }
        /// <summary>
        /// ValidateInput(false) lets the link hold HTML, such as an embed tag, that request
        /// validation would otherwise reject.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Videos(string VideoLink)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
                Sql.Execute("insert into videos values(N'" + Escape(VideoLink) + "')");
            return RedirectToAction("Index");
        }
        public ActionResult EditVideos(int id)
        {
            ViewBag.videodetails = Sql.Execute(string.Format("select * from videos where id = N'{0}'", id));
            return View();
        }
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult EditVideos(int id, string VideoLink)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
            // Replaces the link of one row. Unlike recipe and blog edits, this needs no uploaded
            // file.
            Sql.Execute(string.Format("update videos set VideoLink =  N'{0}' where id = N'{1}'", Escape(VideoLink), id));
            return RedirectToAction("Videos");
        }
        public ActionResult DeleteVideos(int id)
        {
            ViewBag.removevideos = Sql.Execute(string.Format("select * from videos where id = {0}", id));
            return View();
        }
        [HttpPost]
        public ActionResult DeleteVideos(int id, string answer)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
            Sql.Execute(string.Format("delete videos where id = {0}", id));
            return RedirectToAction("videos");
        }
        public ActionResult Contact()
        {
            // Lists every contact message stored by Index POST, read through the LINQ context.
            List<contact> contacts = db.contacts.ToList();
            return View(contacts);
        }

        public ActionResult Details()
        {
            // Request.Params reads the id from the query string, form, cookies or server
            // variables. That lets the POST overload reuse this method while the id is still in
            // the request.
            string id = Request.Params["id"];
            if (id != null)
            {
                ViewBag.detail = Sql.Execute("select * from Recpies where FoodId = N'" + Escape(id) + "'");
                // Recipe comments are the BlogComments rows whose CommentId holds the recipe id;
                // blog comments use PostId instead.
                ViewBag.comments = Sql.Execute("select b.comment from BlogComments b where b.CommentId = N'" + Escape(id) + "'");
            }

            else
            {
                return RedirectToAction("ErrorPage");
            }

            return View();
        }
        [HttpPost]
        public ActionResult Details(string comments)
        {
            // Stores the comment against the request's recipe id, then calls the GET logic
            // directly, so the page is rebuilt with the new comment instead of redirecting.
            Sql.Execute("insert into BlogComments(Comment, CommentId) values(N'" + Escape(comments) + "', N'" + Escape(Request.Params["id"]) + "')");
            return Details();
        }
        public ActionResult AddBlog()
        {
            return View();
        }
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult AddBlog(HttpPostedFileBase BlogUrl, string BlogTitle, string BlogText)
        {
            // Blog images go to the same ~/FoodImages folder as recipe images, with the same
            // time-based name. As with recipes, a post without an image is not stored.
            // ValidateInput(false) allows HTML in the title and text.
            if (!LoggedIn()) return RedirectToAction("Login");
            if (BlogUrl != null && BlogUrl.ContentLength > 0)
            {
                string fileName = "photo" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() +
                       DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                       DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".png";
                string path = System.IO.Path.Combine(Server.MapPath("~/FoodImages"), fileName);
                BlogUrl.SaveAs(path);
                Sql.Execute("insert into myblog values('" + Escape(BlogTitle) + "','" + Escape(BlogText) + "','" + fileName + "')");
            }
            return RedirectToAction("UserPage");
        }
        public ActionResult EditBlog(int id)
        {
            ViewBag.blogdetails = Sql.Execute(string.Format("select * from myblog where PostId = '{0}'", id));
            return View();
        }
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult EditBlog(int id, HttpPostedFileBase BlogUrl, string BlogTitle, string BlogText)
        {
            if (!LoggedIn()) return RedirectToAction("Login");

            // As with recipes, changes are written only when a new image comes with them.
            if (BlogUrl != null && BlogUrl.ContentLength > 0)
            {
                string fileName = "photo" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() +
                       DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                       DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".png";
                string path = System.IO.Path.Combine(Server.MapPath("~/FoodImages"), fileName);
                BlogUrl.SaveAs(path);
                Sql.Execute(string.Format("update myblog set BlogTitle = '{0}', BlogText = '{1}', BlogUrl = '{2}' where PostId = '{3}'", Escape(BlogTitle), Escape(BlogText), fileName, id));
            }
            return RedirectToAction("UserPage");
        }
        public ActionResult BlogDetails()
        {
            string id = Request.Params["id"];
            if (id != null)
            {
                ViewBag.detail = Sql.Execute("select * from myblog where PostId = N'" + Escape(id) + "'");
                // myblog acts only as a filter with no join condition. If no post has this id, no
                // comments come back; otherwise each comment repeats once per myblog row with that
                // id.
                ViewBag.comments = Sql.Execute("select b.comment from BlogComments b, myblog m where m.PostId = N'" + Escape(id) + "' and b.PostId = N'" + Escape(id) + "'");
            }

            else
            {
                return RedirectToAction("ErrorPage");
            }

            return View();
        }
        [HttpPost]
        public ActionResult BlogDetails(string comments)
        {
            // Works like the Details POST, but ties the comment to the blog through PostId.
            Sql.Execute("insert into BlogComments(Comment, PostId) values(N'" + Escape(comments) + "', N'" + Escape(Request.Params["id"]) + "')");
            return BlogDetails();
        }
        public ActionResult DeleteBlog(int id)
        {
            ViewBag.removeblogs = Sql.Execute(string.Format("select * from myblog where PostId = {0}", id));
            return View();
        }
        [HttpPost]
        public ActionResult DeleteBlog(int id, string answer)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
            Sql.Execute(string.Format("delete myblog where PostId = {0}", id));
            return RedirectToAction("UserPage");
        }
        public ActionResult ErrorPage()
        {
            return View();
        }
        public ActionResult UpdateProfileImg()
        {
            return View();
        }
        [HttpPost]
        public ActionResult UpdateProfileImg(HttpPostedFileBase Image)
        {
            if (!LoggedIn()) return RedirectToAction("Login");
            if (Image != null && Image.ContentLength > 0)
            {
                string fileName = "photo" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() +
                       DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                       DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".png";
                string path = System.IO.Path.Combine(Server.MapPath("~/ProfilePicture"), fileName);
                Image.SaveAs(path);
                // The update has no WHERE clause, so every ProfileImg row gets the new file name,
                // and UserPage shows those rows. The files are stored under ~/ProfilePicture.
                Sql.Execute("update ProfileImg set Image = N'" + fileName + "'");
            }
            return RedirectToAction("UserPage");
        }

    }
}
