/*
 * Declares the COM-visible contract that COM clients bind to through its fixed GUID. KNmRrepa
 * implements it by forwarding each call to a WCF session service. Arguments typed Object carry COM
 * variants, which the implementation casts to object arrays before sending.
 */
using System;

using System.Runtime.InteropServices;

namespace KNmRrepaBD
{
    [Guid("D6CF5F7C-1286-4D91-BF8C-DDEA25BE8DDD")]
    [ComVisible(true)]
    public interface IKNmRrepa
    {
        //Programa BD
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// The int is a status. The implementation also returns 1 when the connection is lost or
        /// times out, with the message in p_txtError.
        /// </summary>
        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out String pStError);
        //Nuevo Metodo Generico
        int GenericMethod(Object pDataIn, out Object pDataOut, out String pStError);
    }
}
