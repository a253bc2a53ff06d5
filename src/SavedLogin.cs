using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BridaTec.Launcher
{
    /// <summary>
    /// The "Remember me" login: one small file in the game folder, protected for the
    /// current user, so the next start can fill the fields and log in by itself.
    /// </summary>
    internal sealed class SavedLogin
    {
        private const string FileName = "launcher.login";
        private readonly string _path;

        public string Username { get; private set; } = "";
        public string Password { get; private set; } = "";

        public SavedLogin(string gameDir)
        {
            _path = Path.Combine(gameDir, FileName);
        }

        /// <summary>A missing or unreadable file leaves both fields empty.</summary>
        public void Load()
        {
            Username = "";
            Password = "";
            try
            {
                if (!File.Exists(_path)) return;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split(new[] { '\n' }, 2);
                if (parts.Length != 2) return;
                Username = parts[0];
                Password = parts[1];
            }
            catch (Exception)
            {
                Username = "";
                Password = "";
            }
        }

        public void Save(string username, string password)
        {
            byte[] plain = Encoding.UTF8.GetBytes(username + "\n" + password);
            File.WriteAllBytes(_path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            Username = username;
            Password = password;
        }

        public void Forget()
        {
            if (File.Exists(_path)) File.Delete(_path);
            Username = "";
            Password = "";
        }
    }
}
