/*
 * Defines a base exception class SSH that derives from System.Exception and carries only a
 * message, plus six subclasses that differ from it only by type. Each constructor passes its
 * string straight to the base, so a single catch of SSH covers all six. Only SSH itself carries
 * the Serializable attribute.
 */
using System;

namespace SolvaFen.Exceptions.SSH {
    [Serializable]
    public class SSH : System.Exception {
        public SSH(System.String message) : base(message) {
        }
    }
    public class AuthorizationException : SSH {
        public AuthorizationException(System.String customInfo) : base(customInfo) {
        }
    }
    public class LicenseInvalidException : SSH {
        public LicenseInvalidException(System.String customInfo) : base(customInfo) {
        }
    }
    public class ProtocolException : SSH {
        public ProtocolException(System.String customInfo) : base(customInfo) {
        }
    }
    public class TimeoutException : SSH {
        public TimeoutException(System.String customInfo) : base(customInfo) {
        }
    }
    public class InvalidSettingException : SSH {
        public InvalidSettingException(System.String customInfo) : base(customInfo) {
        }
    }
    public class InvalidStateException : SSH {
        public InvalidStateException(System.String customInfo) : base(customInfo) {
        }
    }
}
