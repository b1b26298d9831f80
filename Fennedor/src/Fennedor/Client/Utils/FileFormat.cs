/*
 * Lists recognized file formats, with Unknown as the zero default.
 */
using System.Runtime.CompilerServices;

namespace Fennedor.Client.Utils
{
    public enum FileFormat
    {
        Unknown,
        FennedorTransportMail,
        FennedorSecureMail
    }
}
