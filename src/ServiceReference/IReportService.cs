using System;
using System.ServiceModel;

namespace KNmRrepaBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmRrepaWCF", SessionMode = SessionMode.Required)]
    public interface IReportService
    {
        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_ApplyUpdatesResponse")]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_GetRecordsResponse")]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_GetParamsResponse")]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AS_Execute", ReplyAction = "http://kactus/IKNmRrepaWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);


        //Programa BD

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmRrepaWCF/ProgramLoginResponse")]
        int ProgramLogin(Object[] pDataIN, out Object[] pDataOUT, out String pStError);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/Generic", ReplyAction = "http://kactus/IKNmRrepaWCF/GenericResponse")]
        int Generic(Object[] pDataIN, out Object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmRrepaWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmRrepaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmRrepaWCF/BuscarPathProgramaArregloResponse")]
        void BuscarPathProgramaArreglo(Object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object[] pDataOUT);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmRrepaWCF/GenerarRMTResponse")]
        int GenerarRMT(Object[] pDataIN);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmRrepaWCF/AsignaEmpresaResponse")]
        void AsignaEmpresa(Object[] pDataIN);

        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmRrepaWCF/EjecutarSQLResponse")]
        int EjecutarSQL(Object[] pDataIN, out Object[] pDataOUT, out String pStError);

        //Nueva Generica
        [ServiceKnownType(typeof(Object[]))]
        [OperationContract(Action = "http://kactus/IKNmRrepaWCF/GenericMethod", ReplyAction = "http://kactus/IKNmRrepaWCF/GenericMethodResponse")]
        int GenericMethod(Object[] pDataIn, out Object[] pDataOut, out String pStError);
    }
}
