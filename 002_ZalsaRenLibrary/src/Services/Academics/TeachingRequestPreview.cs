using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// What the librarian is shown before approving: the request, the pupils
/// who would be registered (non-leavers), and how many assessments the
/// approval will create when the teacher says each pupil did everything.
/// </summary>
public sealed record TeachingRequestPreview(
    TeachingRequest Request,
    IReadOnlyList<Student> Students,
    int AssessmentCount);
