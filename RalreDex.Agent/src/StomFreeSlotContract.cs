/*
 * Runs an offline round-trip check of the free-slot JSON contract and returns true only if every
 * expected key and value survives. It serializes a create request and an action request and parses
 * each back as a JsonDocument. It then deserializes a hand-written slot response and a statistics
 * payload. One operatorId is threaded through all four payloads so that their cross-references can
 * be compared.
 */
using System.Text.Json;

namespace RalreDex.Agent;

internal static class StomFreeSlotContract
{
    public static bool ValidateSmoke()
    {
        // A fixed start with an explicit +3 hour offset gives the "O" round-trip timestamps below
        // a known offset.
        var start = new DateTimeOffset(2026, 8, 14, 13, 0, 0, TimeSpan.FromHours(3));
        var operatorId = Guid.NewGuid();
        var requestJson = JsonSerializer.Serialize(new CreateStomFreeSlotRequest
        {
            OperatorId = operatorId,
            Pin = "1234",
            DoctorName = "Тестовый врач",
            Specialty = "Ортопед",
            ServiceName = "Консультация",
            BranchName = "Основной филиал",
            StartAt = start,
            EndAt = start.AddHours(1),
            Publish = true
        });
        // JsonDocument is disposable because it rents pooled buffers, and the using declaration
        // releases them when the method returns.
        using var request = JsonDocument.Parse(requestJson);
        var actionJson = JsonSerializer.Serialize(new StomFreeSlotActionRequest { OperatorId = operatorId, Pin = "1234" });
        using var action = JsonDocument.Parse(actionJson);
        // The $$ raw string makes single braces literal JSON, so only double braces interpolate
        // values.
        var responseJson = $$"""
        {"id":"{{Guid.NewGuid():D}}","doctorName":"Тестовый врач","specialty":"Ортопед","serviceName":"Консультация","branchName":"Основной филиал","startAt":"{{start:O}}","endAt":"{{start.AddHours(1):O}}","status":"callback_in_progress","reservationLeadId":321,"clientName":"Тестовый пациент","clientPhone":"+7 (900) 000-00-00","clientMessage":"Нужна консультация","requestedAt":"{{start:O}}","callbackOperator":{"id":"{{operatorId:D}}","name":"Администратор","role":"operator"},"callbackClaimedAt":"{{start:O}}","callbackCompletedAt":"{{start.AddMinutes(2):O}}","createdAt":"{{start:O}}","updatedAt":"{{start:O}}"}
        """;
        // This sample omits averageConfirmationSeconds and generatedAt, so they come back as null
        // and the default value.
        var statistics = JsonSerializer.Deserialize<StomFreeSlotStatistics>($$"""
        {"periodDays":30,"published":8,"reservations":5,"awaitingCallback":1,"callbackInProgress":1,"confirmed":3,"refused":1,"conversionPercent":60,"averageResponseSeconds":45,"operators":[{"operatorId":"{{operatorId:D}}","name":"Администратор","reservations":5,"claimed":5,"callbacks":4,"confirmed":3,"refused":1,"averageResponseSeconds":45}]}
        """);
        var slot = JsonSerializer.Deserialize<StomFreeSlot>(responseJson);
        // Each check short-circuits, so the first failing one returns false. The priceText key
        // must be absent from the serialized request. The slot pattern requires a non-null slot
        // and a non-null CallbackOperator, and it captures both ids. The list pattern requires
        // exactly one operator row with Claimed 5 and binds that row as statistic for the final id
        // comparison.
        return request.RootElement.GetProperty("doctorName").GetString() == "Тестовый врач"
            && request.RootElement.GetProperty("publish").GetBoolean()
            && request.RootElement.GetProperty("operatorId").GetGuid() == operatorId
            && request.RootElement.GetProperty("pin").GetString() == "1234"
            && !request.RootElement.TryGetProperty("priceText", out _)
            && action.RootElement.GetProperty("operatorId").GetGuid() == operatorId
            && action.RootElement.GetProperty("pin").GetString() == "1234"
            && slot is { Id: var identifier, Status: "callback_in_progress", ReservationLeadId: 321, CallbackOperator.Id: var callbackOperatorId }
            && identifier != Guid.Empty
            && callbackOperatorId == operatorId
            && slot.CallbackCompletedAt.HasValue
            && slot.EndAt > slot.StartAt
              && statistics is { AwaitingCallback: 1, Operators: [{ Claimed: 5 } statistic] }
              && statistic.OperatorId == operatorId;
    }
}
