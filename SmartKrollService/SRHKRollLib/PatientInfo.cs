using System;

using Newtonsoft.Json;

namespace SRHKRollLib
{
    public class PatientInfo
    {
        /// <summary>
        /// The facility's patients as XML
        /// </summary>
        public String GetPatientInfo(int facility_id, String facility_name)
        {
            return KrollDatabase.Fill("Patients", "Patient",
                "SELECT ID, FacID, LastName, FirstName, Birthday, Sex, Room FROM Patient WHERE FacID = ? ORDER BY ID", facility_id).GetXml();
        }

        /// <summary>
        /// The patient's prescriptions as a JSON array; patient 0 gives those of every patient of the facility
        /// </summary>
        public String GetRXInfo(int patient_id, int facility_id)
        {
            return JsonConvert.SerializeObject(KrollDatabase.Fill("Prescriptions", "Rx",
                "SELECT Rx.RxNum, Rx.PatID, Rx.DrugName, Rx.Strength, Rx.SIG, Rx.Qty, Rx.Doctor, Rx.FillDate FROM Rx JOIN Patient ON Patient.ID = Rx.PatID" +
                " WHERE Patient.FacID = ? AND (? = 0 OR Rx.PatID = ?) ORDER BY Rx.RxNum", facility_id, patient_id, patient_id).Tables[0]);
        }
    }
}
