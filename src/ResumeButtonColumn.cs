using UnityEngine;

namespace AskaEasyKey;

/// <summary>
/// Rides on the title screen's button column and tells the Resume button when the column
/// is shown or hidden.
/// </summary>
public class ResumeButtonColumn : MonoBehaviour
{
    /// <summary>
    /// This also runs when the component is added to an active column, during Attach.
    /// </summary>
    private void OnEnable() => ResumeButton.Refresh("column shown");

    private void OnDisable() => ResumeButton.ColumnHidden();
}
