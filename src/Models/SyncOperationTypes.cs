namespace VelteTec.Mobile.Models;

/// <summary>
/// Tipos de operación que se pueden encolar para sincronización.
/// 
/// Cada operación representa una acción que el técnico realiza en campo
/// y que debe persistirse en el backend cuando hay conectividad.
/// </summary>
public static class SyncOperationTypes
{
    /// <summary>Marcar trabajador como en ruta hacia un WorkOrder.</summary>
    public const string EnRouteWorkOrder = "EnRouteWorkOrder";

    /// <summary>Iniciar ejecución de un WorkOrder.</summary>
    public const string StartWorkOrder = "StartWorkOrder";

    /// <summary>Crear un Observation sobre el WorkOrder.</summary>
    public const string AddObservation = "AddObservation";

    /// <summary>Adjuntar una Photo al WorkOrder.</summary>
    public const string AddPhoto = "AddPhoto";

    /// <summary>Registrar un WorkOrderExpense.</summary>
    public const string AddExpense = "AddExpense";

    /// <summary>Capturar firma digital del cliente.</summary>
    public const string AddSignature = "AddSignature";

    /// <summary>Completar el WorkOrder.</summary>
    public const string CompleteWorkOrder = "CompleteWorkOrder";
}
