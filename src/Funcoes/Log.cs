using System;
using System.IO;

namespace Funcoes
{
    /// <summary>
    /// Registro do plug-in: acrescenta linhas com data e hora em plugin_bhiss.log, ao lado do assembly.
    /// </summary>
    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(String texto)
        {
            lock (trava)
            {
                File.AppendAllText(FunGenericas.CaminhoPlugin("plugin_bhiss.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + texto + Environment.NewLine);
            }
        }
    }
}
