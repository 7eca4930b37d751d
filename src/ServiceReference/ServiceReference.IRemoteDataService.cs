namespace ProgramGateway.ServiceReference
{
    using System.ServiceModel;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKGnLgsadWCF", SessionMode=SessionMode.Required)]
    public interface IRemoteDataService
    {
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKGnLgsadWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_GetRecords", ReplyAction="http://kactus/IKGnLgsadWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_DataRequest", ReplyAction="http://kactus/IKGnLgsadWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKGnLgsadWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_GetParams", ReplyAction="http://kactus/IKGnLgsadWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_RowRequest", ReplyAction="http://kactus/IKGnLgsadWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AS_Execute", ReplyAction="http://kactus/IKGnLgsadWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/ProgramLogin", ReplyAction="http://kactus/IKGnLgsadWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/Generic", ReplyAction="http://kactus/IKGnLgsadWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKGnLgsadWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/ActualizarSalidas", ReplyAction="http://kactus/IKGnLgsadWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKGnLgsadWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/GenerarRMT", ReplyAction="http://kactus/IKGnLgsadWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/AsignaEmpresa", ReplyAction="http://kactus/IKGnLgsadWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        [OperationContractAttribute(Action="http://kactus/IKGnLgsadWCF/EjecutarSQL", ReplyAction="http://kactus/IKGnLgsadWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
