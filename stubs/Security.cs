// Sustituto simple del inicio de sesión del framework Telnotra (Telnotra.Security), que no se reconstruye:
// quien llama crea el pasaporte y el principal del usuario y lo asigna a Thread.CurrentPrincipal.
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

namespace Telnotra.Security
{
    /// <summary>
    /// Datos del usuario en sesión y los permisos que tiene.
    /// </summary>
    public class TelnotraPassport
    {
        private readonly HashSet<String> permisos;

        public TelnotraPassport(UInt32 userId, params String[] permisos)
        {
            UserId = userId;
            this.permisos = new HashSet<String>(permisos);
        }

        public UInt32 UserId { get; private set; }

        public Boolean HasPermit(String permiso)
        {
            return permiso != null && permisos.Contains(permiso);
        }
    }

    /// <summary>
    /// Principal del usuario en sesión, con sus roles.
    /// </summary>
    public class TelnotraPrincipal : IPrincipal
    {
        private readonly HashSet<String> roles;

        public TelnotraPrincipal(TelnotraPassport passport, Boolean isAdministrator = false, params String[] roles)
        {
            Passport = passport;
            IsAdministrator = isAdministrator;
            this.roles = new HashSet<String>(roles);
        }

        public TelnotraPassport Passport { get; private set; }

        public Boolean IsAdministrator { get; private set; }

        public Boolean IsValid
        {
            get { return Passport != null; }
        }

        public IIdentity Identity
        {
            get { return new GenericIdentity(IsValid ? Passport.UserId.ToString() : String.Empty); }
        }

        public Boolean IsInRole(String role)
        {
            return role != null && roles.Contains(role);
        }
    }

    public static class TelnotraMembershipManager
    {
        /// <summary>
        /// Principal asignado a <see cref="Thread.CurrentPrincipal"/>, nulo si nadie inició sesión.
        /// </summary>
        public static TelnotraPrincipal GetCurrentPrincipal()
        {
            return Thread.CurrentPrincipal as TelnotraPrincipal;
        }

        public static TelnotraPassport GetCurrentPassport()
        {
            TelnotraPrincipal principal = GetCurrentPrincipal();
            return principal != null && principal.IsValid ? principal.Passport : null;
        }
    }
}
