/*
 * Drives the attached Animator on a repeating 12-second cycle: walking during seconds 3 to 6,
 * hitting during 9 to 12, neither otherwise.
 */
using UnityEngine;

public class AnimationsKontrolle : MonoBehaviour
{

    private Animator animator;
    private float timePassed;

    void Start()
    {
        animator = GetComponent<Animator>();
    }

    void Update()
    {
        timePassed += Time.deltaTime;

        animator.SetBool("IsWalking", timePassed > 3 && timePassed <= 6);
        animator.SetBool("IsHitting", timePassed > 9 && timePassed <= 12);

        if (timePassed >= 12) timePassed = 0;
    }
}
