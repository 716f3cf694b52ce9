/*
 * Drives every child Animator of a preview sprite from the keyboard. Axis input sets speed and a
 * direction code, and the Utiliser button plays a random attack that is reset after one state
 * length. Start first sets idle values for whichever of the four parameters each controller has.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;     // Required when Using UI elements.

public class DemoSprite : MonoBehaviour
{
    private Animator[] animators;

    void Start()
    {
        animators = GetComponentsInChildren<Animator>();
        LoadAnim();
    }

    void LoadAnim()
    {
        // Place attack & speed
        foreach (Animator anim in animators)
        {
            if (anim.runtimeAnimatorController == null)
                continue;

            foreach (AnimatorControllerParameter param in anim.parameters)
            {
                if (param.name == "attack")
                {
                    anim.SetInteger("attack", 0);
                }
                else if (param.name == "attackSpeed")
                {
                    anim.SetFloat("attackSpeed", 1);
                }
                else if (param.name == "direction")
                {
                    anim.SetInteger("direction", 2);
                }
                else if (param.name == "speed")
                {
                    anim.SetFloat("speed", 0);
                }
            }
        }
    }

    IEnumerator WaitForAttackFinished(Animator animator, float length, string parameter)
    {
        yield return new WaitForSeconds(length);
        if (animator.runtimeAnimatorController != null)
        {
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                if (param.name == parameter)
                {
                    animator.SetInteger(parameter, 0);
                }
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Get Inputs
        float inputH = Input.GetAxis("Horizontal");
        float inputV = Input.GetAxis("Vertical");

        // Move
        if (!Mathf.Approximately(inputH, 0))
        {
            foreach (Animator anim in animators)
            {
                anim.SetFloat("speed", 1);
                // Negative horizontal input gives direction 4 and positive input gives 6.
                anim.SetInteger("direction", (inputH < 0) ? 4 : 6);
            }
        }

        // Vertical input is applied after horizontal, so diagonal input ends up with the vertical
        // code 2 or 8.
        if (!Mathf.Approximately(inputV, 0))
        {
            foreach (Animator anim in animators)
            {
                anim.SetFloat("speed", 1);
                anim.SetInteger("direction", (inputV < 0) ? 2 : 8);
            }
        }

        if (Mathf.Approximately(inputH, 0) && Mathf.Approximately(inputV, 0))
        {
            foreach (Animator anim in animators)
            {
                anim.SetFloat("speed", 0);
            }
        }

        if (Input.GetButtonUp("Utiliser"))
        {
            // The int Range excludes 3, so the attack is 1 or 2.
            int randomAttack = Random.Range(1, 3);
            foreach (Animator anim in animators)
            {
                anim.SetInteger("attack", randomAttack);

                // A zero-time update applies the attack value before its state length is read for
                // the reset coroutine.
                anim.Update(0);
                AnimatorStateInfo animStateInfo = anim.GetCurrentAnimatorStateInfo(0);
                StartCoroutine(WaitForAttackFinished(anim, animStateInfo.length, "attack"));
            }
        }
    }
}
